using System;

namespace ZalvaTix
{
    // The window operations the update pill needs, in physical pixels; Badges.PillOps
    // does them on real windows.
    internal interface IPillOps
    {
        int OwnerDpi(IntPtr owner);
        void Measure(string text, int dpi, out int w, out int h);
        // IntPtr.Zero when the window cannot be made.
        IntPtr Create(IntPtr owner);
        void Destroy(IntPtr hwnd);
        bool PillAlive(IntPtr pill);
        bool PillVisible(IntPtr pill);
        bool OwnerAlive(IntPtr owner);
        void Hide(IntPtr hwnd);
        // Records the link and close zones for this text at this size.
        void Layout(IntPtr hwnd, string text, int dpi, int w, int h);
        // Puts the pill at the top of its owner's stack.
        void Anchor(IntPtr pill, IntPtr owner);
        // Moves, sizes and shows.
        void Move(IntPtr hwnd, int x, int y, int w, int h);
        void Region(IntPtr hwnd, int w, int h, int dpi, bool clipped, ScreenBox clip);
        // False when the part of the screen the owner may be painted on is not known.
        bool ClipBound(IntPtr owner, out ScreenBox bound);
        void Invalidate(IntPtr hwnd);
        bool ClientSize(IntPtr hwnd, out int w, out int h);
        int WindowDpi(IntPtr hwnd);
    }
}
