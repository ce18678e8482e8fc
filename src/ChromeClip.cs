namespace ZalvaTix
{
    // Keeps badges inside the part of the window where the slide is actually drawn:
    // a badge wholly outside the visible bound is hidden, one partly outside is clipped.
    // Whatever is not known is drawn (fail-open).
    internal static class ChromeClip
    {
        internal static ScreenBox Intersect(ScreenBox a, ScreenBox b)
        {
            // Boxes that do not overlap give an inverted box, which Empty reports.
            return new ScreenBox(a.left > b.left ? a.left : b.left,
                                 a.top > b.top ? a.top : b.top,
                                 a.right < b.right ? a.right : b.right,
                                 a.bottom < b.bottom ? a.bottom : b.bottom);
        }

        internal static bool Empty(ScreenBox b)
        {
            // Zero width or height counts as empty.
            return b.right <= b.left || b.bottom <= b.top;
        }

        // Show / clip / hide, from what is known about one window.
        internal static ClipVerdict Consider(ScreenBox win, ScreenBox bound, bool known)
        {
            // Not yet known: drawing is the fail-open degradation.
            if (!known || Empty(bound)) return ClipVerdict.Draw;
            if (Empty(Intersect(win, bound))) return ClipVerdict.Hide;
            if (win.left >= bound.left && win.top >= bound.top &&
                win.right <= bound.right && win.bottom <= bound.bottom)
                return ClipVerdict.Draw;
            return ClipVerdict.Clip;
        }

        // The pane from the owner's box and the split percentages, less the scroll bars.
        // Split values out of range, or an empty owner, describe no pane.
        internal static bool PaneBound(ScreenBox owner, int splitH, int splitV,
            int scrollW, int scrollH, out ScreenBox pane)
        {
            pane = default(ScreenBox);
            // splitH is the pane's left edge and splitV its height, both in percent.
            if (splitV <= 0 || splitV > 100 || splitH < 0 || splitH > 100) return false;
            if (owner.right <= owner.left || owner.bottom <= owner.top) return false;
            int w = owner.right - owner.left, h = owner.bottom - owner.top;
            // A scroll bar that is negative or wider than a quarter of the window is ignored.
            if (scrollW < 0 || scrollW > w / 4) scrollW = 0;
            if (scrollH < 0 || scrollH > h / 4) scrollH = 0;
            // Owner 1000×800 with splitH 20, splitV 75 and scrollW 17 gives left+200 to right-17,
            // and top to top+600. The multiply comes before the divide, so integer percentages
            // keep their precision.
            pane = new ScreenBox(owner.left + w * splitH / 100, owner.top,
                owner.right - scrollW, owner.top + h * splitV / 100 - scrollH);
            return !Empty(pane);
        }

        // The bound narrowed to the pane when the pane is known and they overlap.
        internal static ScreenBox Refine(ScreenBox bound, ScreenBox pane, bool paneKnown)
        {
            if (!paneKnown) return bound;
            ScreenBox clipped = Intersect(bound, pane);
            // If there is no overlap, the wider bound is kept rather than hiding everything.
            return Empty(clipped) ? bound : clipped;
        }

        // The bound in the window's own coordinates.
        internal static ScreenBox InWindow(ScreenBox win, ScreenBox bound)
        {
            return new ScreenBox(bound.left - win.left, bound.top - win.top,
                                 bound.right - win.left, bound.bottom - win.top);
        }
    }
}
