using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // One update pill window per owner window, placed inside the top right corner of the
    // owner's slide and kept inside the part of the window where the slide is drawn.
    // Window operations go through IPillOps; what changed is applied, nothing else.
    internal sealed class PillWindows
    {
        private readonly IPillOps ops;
        private readonly Action<string> log;
        private readonly Action<string> logWarn;
        private readonly Action<IntPtr> forget;
        private readonly Dictionary<IntPtr, Pill> byOwner = new Dictionary<IntPtr, Pill>();
        private const string NO_WINDOW = "its window could not be created";

        private sealed class Pill
        {
            public IntPtr hwnd;
            public bool shown;
            public ScreenBox box;        // where it was moved to
            public bool clipped;
            public ScreenBox clip;
            public int regionDpi;
            public string text;          // what it was laid out for ...
            public int dpi;              // ... at the DPI ...
            public int w, h;             // ... and the size it actually got
            public string deferred;      // why it is not shown, as last logged
        }

        internal PillWindows(IPillOps ops, Action<string> log, Action<string> logWarn, Action<IntPtr> forget)
        {
            this.ops = ops;
            this.log = log;
            this.logWarn = logWarn;
            this.forget = forget;
        }

        internal int Count
        {
            get
            {
                int n = 0;
                foreach (Pill p in byOwner.Values) if (p.hwnd != IntPtr.Zero) n++;
                return n;
            }
        }

        internal void Place(IntPtr owner, ScreenBox slide, string text)
        {
            Pill p = Get(owner);
            if (p.hwnd == IntPtr.Zero || !ops.PillAlive(p.hwnd))
            {
                if (p.hwnd != IntPtr.Zero) ops.Destroy(p.hwnd);
                IntPtr hwnd = ops.Create(owner);
                if (hwnd == IntPtr.Zero)
                {
                    if (p.deferred != NO_WINDOW) logWarn("badges: the update pill could not be created for " + owner);
                    p.hwnd = IntPtr.Zero;
                    p.shown = false;
                    p.deferred = NO_WINDOW;
                    return;
                }
                byOwner[owner] = p = new Pill { hwnd = hwnd };
            }
            p.deferred = null;
            int dpi = ops.OwnerDpi(owner);
            if (dpi <= 0) dpi = 96;
            int w, h;
            ops.Measure(text, dpi, out w, out h);
            int margin = Math.Max(4, 8 * dpi / 96);
            var box = new ScreenBox(slide.right - margin - w, slide.top + margin, slide.right - margin, slide.top + margin + h);

            ScreenBox bound;
            bool known = ops.ClipBound(owner, out bound);
            ClipVerdict verdict = ChromeClip.Consider(box, bound, known);
            if (verdict == ClipVerdict.Hide) { HidePill(p); return; }
            bool clipped = verdict == ClipVerdict.Clip;
            ScreenBox clip = clipped ? ChromeClip.InWindow(box, bound) : default(ScreenBox);

            // Newly shown, or hidden by something else: its place in the z-order is gone too.
            bool reanchor = !p.shown || !ops.PillVisible(p.hwnd);
            if (reanchor || !box.Same(p.box)) ops.Move(p.hwnd, box.left, box.top, w, h);
            if (box.Width != p.box.Width || box.Height != p.box.Height || dpi != p.regionDpi
                || clipped != p.clipped || (clipped && !clip.Same(p.clip)))
                ops.Region(p.hwnd, w, h, dpi, clipped, clip);
            if (reanchor) ops.Anchor(p.hwnd, owner);
            p.shown = true;
            p.box = box;
            p.regionDpi = dpi;
            p.clipped = clipped;
            p.clip = clip;

            // Laid out for the size and DPI the window actually got, which a move across
            // monitors may have changed.
            int gotW, gotH;
            if (!ops.ClientSize(p.hwnd, out gotW, out gotH)) { gotW = w; gotH = h; }
            int gotDpi = ops.WindowDpi(p.hwnd);
            if (gotDpi <= 0) gotDpi = dpi;
            if (text != p.text || gotDpi != p.dpi || gotW != p.w || gotH != p.h)
            {
                ops.Layout(p.hwnd, text, gotDpi, gotW, gotH);
                ops.Invalidate(p.hwnd);
                p.text = text; p.dpi = gotDpi; p.w = gotW; p.h = gotH;
            }
        }

        // No pill for this owner now, and why, logged when the reason changes.
        internal void Defer(IntPtr owner, string reason)
        {
            Pill p = Get(owner);
            HidePill(p);
            if (p.deferred == reason) return;
            p.deferred = reason;
            log("badges: no update pill in " + owner + ": " + reason);
        }

        // Destroys the pills of owners not in `live` or no longer alive.
        internal void RetainOnly(ICollection<IntPtr> live)
        {
            var gone = new List<IntPtr>();
            foreach (IntPtr owner in byOwner.Keys)
                if (!live.Contains(owner) || !ops.OwnerAlive(owner)) gone.Add(owner);
            foreach (IntPtr owner in gone)
            {
                IntPtr hwnd = byOwner[owner].hwnd;
                if (hwnd != IntPtr.Zero) ops.Destroy(hwnd);
                byOwner.Remove(owner);
                forget(owner);
            }
        }

        internal void CopyWindows(IList<IntPtr> owners, IList<IntPtr> hwnds)
        {
            foreach (KeyValuePair<IntPtr, Pill> kv in byOwner)
            {
                if (kv.Value.hwnd == IntPtr.Zero) continue;
                owners.Add(kv.Key);
                hwnds.Add(kv.Value.hwnd);
            }
        }

        internal void DropAll()
        {
            foreach (Pill p in byOwner.Values) if (p.hwnd != IntPtr.Zero) ops.Destroy(p.hwnd);
            byOwner.Clear();
        }

        internal void HideAll()
        {
            foreach (Pill p in byOwner.Values) HidePill(p);
        }

        internal bool IsPill(IntPtr hwnd)
        {
            return OwnerOf(hwnd) != IntPtr.Zero;
        }

        internal IntPtr OwnerOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return IntPtr.Zero;
            foreach (KeyValuePair<IntPtr, Pill> kv in byOwner)
                if (kv.Value.hwnd == hwnd) return kv.Key;
            return IntPtr.Zero;
        }

        private Pill Get(IntPtr owner)
        {
            Pill p;
            if (!byOwner.TryGetValue(owner, out p)) byOwner[owner] = p = new Pill();
            return p;
        }

        private void HidePill(Pill p)
        {
            if (!p.shown) return;
            ops.Hide(p.hwnd);
            p.shown = false;
        }
    }
}
