/*
 * Draws indicator windows over every shape named "ZalvaTix" on the current slide of each
 * PowerPoint normal-view document window, plus one update pill per window. A 250 ms timer on a
 * message-only anchor window drives Refresh. Refresh enumerates the document windows and maps each
 * marker's slide points to physical screen pixels through a calibration. It builds a list of
 * Desired badges, and ReconcileCore reuses pooled popup windows by slot, moving, reshaping,
 * showing and restacking them only when the wanted state differs from what was last applied. A
 * background watchdog thread polls the frames those windows hang from and hides them when a frame
 * leaves the screen. It hands those frames back through a locked list that the timer thread adopts
 * on its next pass. Start must run before anything draws, and Stop tears down the timer, the
 * windows and the watchdog.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace ZalvaTix
{
    // Indicators drawn over the ZalvaTix shapes on the editor's slide, plus the update pill.
    // Each badge is two owned popup windows: a frame ring and a pill carrying the label.
    internal static class Badges
    {
        /// <summary>
        /// The per-monitor v2 DPI awareness context handle. PhysicalDpi switches the thread to it
        /// so that window rectangles, cursor points and SetWindowPos all work in physical pixels.
        /// </summary>
        private static readonly IntPtr DPI_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        /// <summary>
        /// System cursor resource IDs, loaded with a null instance in WM_SETCURSOR. The hand shows
        /// over the pill's link zone and the arrow everywhere else on the pill.
        /// </summary>
        private static readonly IntPtr IDC_ARROW = new IntPtr(32512);
        private static readonly IntPtr IDC_HAND = new IntPtr(32649);
        /// <summary>
        /// Used as the parent in Start, this makes the anchor a message-only window: it receives
        /// the timer's WM_TIMER but is never shown.
        /// </summary>
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        /// <summary>
        /// One pool slot. It holds the slot's two window handles together with the state last
        /// applied to them, so ReconcileCore can compare each tick's Desired against it and call
        /// into Windows only on a difference. DropWindows resets the handles and geometry.
        /// </summary>
        private sealed class BadgeWin
        {
            public IntPtr frame;      // the ring
            public IntPtr pill;       // the label
            public IntPtr owner;
            // The owner's root window; stacking and the frame watch are keyed on it.
            public IntPtr ownerFrame;
            /// <summary>
            /// The last screen rect given to the frame. The zero rect left by DropWindows never
            /// matches a real badge, so a rebuilt slot is always moved.
            /// </summary>
            public RECT frameRect;
            public RECT pillRect;
            public string label;     // null renders "ZalvaTix"
            /// <summary>
            /// The measured size of the label pill. It is recomputed only when a text-affecting
            /// field changes, and it is not used for fill badges, whose pill takes the whole shape
            /// rect.
            /// </summary>
            public int pillW;
            public int pillH;
            /// <summary>
            /// The DPI that pillW and pillH were measured at. A change counts as a text change, so
            /// moving between monitors remeasures the pill.
            /// </summary>
            public int textDpi;
            /// <summary>
            /// Whether the pill is shown as far as this code last set it. AdoptWatchdogHides clears
            /// it for hides done by the watchdog thread, which lets the next reconcile re-show the
            /// pill.
            /// </summary>
            public bool visible;
            public bool frameVisible;
            /// <summary>
            /// A fill badge's pill covers the whole shape and its frame ring is never shown.
            /// </summary>
            public bool fill;
            public bool pillOnly;     // this window draws just the note, no ring
            // Fill only. The shape's own typography, for the installed case.
            public string fontName;
            public int fontPx;       // 0: the default font
            public bool fontBold;
            public bool fontItalic;
            public uint bgColor;     // pill background / fill colour
            public uint textColor;
            public uint ringColor;
            public int borderPx;     // fill only
            public int radiusPx;     // fill only
            public uint borderColor; // fill only
            // What we handed to SetWindowRgn last, and whether it was clipped.
            public bool frameClipped;
            public bool pillClipped;
            public ScreenBox frameClip;
            public ScreenBox pillClip;
        }

        /// <summary>
        /// One entry of the snapshot handed to the watchdog thread: a root frame and every window
        /// of ours hanging from it. Entries are built fresh and never changed once published.
        /// </summary>
        private sealed class WatchedFrame
        {
            internal IntPtr frame;
            internal IntPtr[] ours;
        }

        /// <summary>
        /// One badge wanted this tick, built by CollectWindow. rect is in physical screen pixels.
        /// For a note (pillOnly) the rect is 1x1 and only its top-left is used; the note's size
        /// comes from its label.
        /// </summary>
        struct Desired
        {
            public IntPtr owner;
            public RECT rect;
            public string label;
            public int z;            // shape Z-order
            public bool fill;        // installed shape: the badge is the whole control
            public bool pillOnly;    // draw just the label note, no ring
            public string fontName;
            public int fontPx;
            public bool fontBold;
            public bool fontItalic;
            public uint bgColor;     // pill background / fill colour
            public uint textColor;
            public uint ringColor;
            /// <summary>
            /// Border width in points from the shape. It is kept beside borderPx because
            /// CollectWindow grows the rect by half of it, so that the fill covers the outline.
            /// </summary>
            public double borderPt;
            public int borderPx;
            public int radiusPx;
            public uint borderColor;
        }

        /// <summary>
        /// known is false when no bound could be worked out for the owner; callers then pass that
        /// on to ChromeClip.Consider.
        /// </summary>
        struct ClipBound { public bool known; public ScreenBox box; }

        // COLORREF is 0x00BBGGRR
        const uint COL_ACCENT = 0x00CEA829;  // #29A8CE
        /// <summary>
        /// Default label colour on the accent and warning pills.
        /// </summary>
        const uint COL_TEXT = 0x00FFFFFF;
        const uint COL_WARN = 0x003838C5;    // #C53838
        /// <summary>
        /// The only style bit given to the anchor and badge windows; the badges get their placement
        /// from SetWindowPos and their owner.
        /// </summary>
        const uint WS_POPUP = 0x80000000;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int left, top, right, bottom; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSW
        {
            public uint style;
            public WndProcFn lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
        }
        /// <summary>
        /// The window procedure signature marshalled into WNDCLASSW. The delegate instance has to
        /// stay reachable for as long as the class is in use.
        /// </summary>
        delegate IntPtr WndProcFn(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ushort RegisterClassW(ref WNDCLASSW wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowExW(uint exStyle, string cls, string name, uint style,
            int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
        [DllImport("user32.dll")] static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassNameW(IntPtr hwnd, StringBuilder cls, int max);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr hwnd);
        const uint GW_HWNDPREV = 3, GW_HWNDNEXT = 2, GW_CHILD = 5, GA_ROOT = 2;
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOPMOST = 0x08;
        const int SM_CXVSCROLL = 2, SM_CYHSCROLL = 3;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        [DllImport("user32.dll")] static extern int GetWindowLongW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd, IntPtr rgn, bool redraw);
        [DllImport("user32.dll")] static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
        /// <summary>
        /// Called with a null proc, so each tick arrives as WM_TIMER at the anchor's WndProc, which
        /// runs Refresh.
        /// </summary>
        [DllImport("user32.dll")] static extern nuint SetTimer(IntPtr hwnd, nuint id, uint ms, IntPtr proc);
        [DllImport("user32.dll")] static extern bool KillTimer(IntPtr hwnd, nuint id);
        [DllImport("user32.dll")] static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern int FillRect(IntPtr hdc, ref RECT r, IntPtr brush);
        [DllImport("gdi32.dll")] static extern int FillRgn(IntPtr hdc, IntPtr rgn, IntPtr brush);
        const uint WM_TIMER = 0x0113, WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014;
        const uint WM_NCHITTEST = 0x0084;
        const uint WM_LBUTTONDOWN = 0x0201, WM_SETCURSOR = 0x0020;
        const int HTTRANSPARENT = -1;
        const int HTCLIENT = 1;
        const int RGN_AND = 1, RGN_DIFF = 4;
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
        const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
        const uint DI_NORMAL = 3;
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern int GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, int dpi);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr mon, int type, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int DrawTextW(IntPtr hdc, string text, int len, ref RECT r, uint format);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hwnd, int cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool PostMessageW(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);
        [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(uint color);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int l, int t, int r, int b);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);
        [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dst, IntPtr src1, IntPtr src2, int mode);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] static extern uint SetTextColor(IntPtr hdc, uint color);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFontW(int h, int w, int esc, int orient, int weight,
            uint italic, uint underline, uint strikeout, uint charset, uint outPrec, uint clipPrec, uint quality,
            uint pitchAndFamily, string face);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr hwnd, ref POINT pt);
        [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr cursor);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadCursorW(IntPtr hInstance, IntPtr name);
        [DllImport("user32.dll")]
        static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr icon, int w, int h, uint step, IntPtr brush, uint flags);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern bool TextOutW(IntPtr hdc, int x, int y, string s, int len);
        const uint DT_CENTER = 0x0001, DT_VCENTER = 0x0004, DT_SINGLELINE = 0x0020, DT_CALCRECT = 0x0400, DT_NOPREFIX = 0x0800;
        const int BKMODE_TRANSPARENT = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public int fErase;
            public RECT rcPaint;
            public int fRestore, fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
        }

        /// <summary>
        /// Caps how many owners LogFrameShapeOnce describes, so the log stays bounded when many
        /// windows open and close.
        /// </summary>
        const int LOGGED_SHAPES_MAX = 16;
        /// <summary>
        /// Bounds the sibling walk over a frame's child windows in SlideAreaOf and
        /// LogFrameShapeOnce.
        /// </summary>
        const int CHILD_WALK_LIMIT = 64;
        const string BADGE_CLASS = "ZalvaTixBadge";

        /// <summary>
        /// The default label font per DPI. Each is created once and kept for the session.
        /// </summary>
        static readonly Dictionary<int, IntPtr> fonts = new Dictionary<int, IntPtr>();
        /// <summary>
        /// Maps each window from CreateBadgeWindow to true for a pill and false for a frame. Update
        /// pills are created with true too, which is why WndProc checks IsUpdatePill before this
        /// map. A handle missing here falls through to DefWindowProcW.
        /// </summary>
        static readonly Dictionary<IntPtr, bool> pillByHwnd = new Dictionary<IntPtr, bool>();
        /// <summary>
        /// A static reference to the delegate, so the garbage collector cannot reclaim the callback
        /// registered with the window class while Windows still calls it.
        /// </summary>
        static readonly WndProcFn wndProc = WndProc;
        static PP.Application app;
        static PP.SlideShowWindow show;
        static bool showRunning;
        static IntPtr showHwnd;
        /// <summary>
        /// The message-only window hosting the timer. A nonzero value means Start has run, and
        /// Start returns at once on a second call.
        /// </summary>
        static IntPtr anchor;
        /// <summary>
        /// Also the class background brush. BrushFor returns it for COL_ACCENT instead of creating
        /// a second brush of the same colour.
        /// </summary>
        static IntPtr accentBrush;
        static string lastTickError;
        static bool loggedFirstBadge;
        static int showSyncSlide;
        /// <summary>
        /// The tick after which SyncEditorsToShowStart stops asking editors to follow the show and
        /// logs instead.
        /// </summary>
        static long showSyncUntilTick;
        static bool loggedSyncGaveUp;
        static bool loggedSyncError;
        /// <summary>
        /// Written by the watchdog thread on each pass and read by Stop only for its log line. Both
        /// are TickCount values, where 0 means never.
        /// </summary>
        static volatile int lastWatchAt;
        static bool loggedShowHandle;
        static int lastTickAt;
        /// <summary>
        /// Counts timer passes. The sync deadline is measured in it, and calibs.Take receives it.
        /// </summary>
        static int tick;
        /// <summary>
        /// True only when the last enumeration read every window handle. While it is false,
        /// ReconcileCore keeps slots whose owner is missing from liveOwners rather than dropping
        /// them on a partial list.
        /// </summary>
        static bool liveOwnersComplete;
        static string lastAnchorLine;
        static bool loggedUnreadableFrame;
        static bool loggedPresenterWindow;

        /// <summary>
        /// Slot indices are stable across ticks. BadgeSlots.Assign maps each Desired entry to a
        /// slot index and lists the slots not wanted this pass.
        /// </summary>
        static readonly List<BadgeWin> pool = new List<BadgeWin>();
        /// <summary>
        /// Manages the update pills through PillOps. It is also given a callback that clears an
        /// owner's record in pillDismissed.
        /// </summary>
        static readonly PillWindows pills = new PillWindows(new PillOps(), Connect.Log, Connect.LogWarn,
            owner => pillDismissed.Forget(owner));
        // The update pill's geometry, laid out once, so hit-testing and paint agree.
        static readonly Dictionary<IntPtr, RECT> pillLinkZone = new Dictionary<IntPtr, RECT>();
        /// <summary>
        /// Hit zones and the text and DPI each update pill was laid out for, keyed by pill handle.
        /// PillOps.Destroy removes all four entries.
        /// </summary>
        static readonly Dictionary<IntPtr, RECT> pillCloseZone = new Dictionary<IntPtr, RECT>();
        static readonly Dictionary<IntPtr, string> pillText = new Dictionary<IntPtr, string>();
        static readonly Dictionary<IntPtr, int> pillDpi = new Dictionary<IntPtr, int>();
        static readonly PillDismissals pillDismissed = new PillDismissals();
        static readonly DeckState decks = new DeckState(() => Environment.TickCount);
        /// <summary>
        /// Per-tick caches. Refresh clears both, CollectEditWindows fills the split sizes, and
        /// ClipFor memoises its result per owner for the rest of the pass.
        /// </summary>
        static readonly Dictionary<IntPtr, ClipBound> clipByOwner = new Dictionary<IntPtr, ClipBound>();
        static readonly Dictionary<IntPtr, int[]> splitByOwner = new Dictionary<IntPtr, int[]>();
        static readonly Calibrations calibs = new Calibrations(() => Environment.TickCount, Connect.Log);
        /// <summary>
        /// The owners seen alive by the last enumeration. ReconcileCore trusts this only when
        /// liveOwnersComplete is true.
        /// </summary>
        static readonly HashSet<IntPtr> liveOwners = new HashSet<IntPtr>();
        /// <summary>
        /// Scratch lists reused by ReconcileCore and cleared before each use. They are the inputs
        /// and outputs of BadgeSlots.Assign.
        /// </summary>
        static readonly List<IntPtr> poolOwners = new List<IntPtr>();
        static readonly List<IntPtr> poolFrames = new List<IntPtr>();
        static readonly List<IntPtr> wantOwners = new List<IntPtr>();
        static readonly List<IntPtr> wantFrames = new List<IntPtr>();
        static readonly List<int> slotOf = new List<int>();
        static readonly List<int> spareSlots = new List<int>();
        /// <summary>
        /// The flattened window order last applied by ApplyZOrder. Clearing it forces a restack on
        /// the next pass.
        /// </summary>
        static readonly List<IntPtr> zApplied = new List<IntPtr>();
        /// <summary>
        /// Owners whose badge windows were created or first shown this pass. ApplyZOrder re-anchors
        /// the bottom of their stacks.
        /// </summary>
        static readonly List<IntPtr> arrivedThisPass = new List<IntPtr>();
        static readonly List<string> frameChildClasses = new List<string>();
        static readonly List<bool> frameChildVisible = new List<bool>();
        static readonly HashSet<IntPtr> loggedFrameShape = new HashSet<IntPtr>();
        /// <summary>
        /// Warning icons by pixel size. A zero handle is cached as well, so a missing icon is
        /// looked up only once per size.
        /// </summary>
        static readonly Dictionary<int, IntPtr> warnIcons = new Dictionary<int, IntPtr>();
        // One shared brush per colour, never freed: a handful of colours per session.
        static readonly Dictionary<uint, IntPtr> brushes = new Dictionary<uint, IntPtr>();
        /// <summary>
        /// Shape fonts keyed by weight, slant, size and face, never freed.
        /// </summary>
        static readonly Dictionary<string, IntPtr> shapeFonts = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Posted to the update pill itself, so the card opens from the queue after the click
        /// handler has returned.
        /// </summary>
        const uint WM_OPEN_CARD = 0x0400 + 1;  // WM_USER + 1: open the card on the app's own thread
        const uint WS_EX_TOOLWINDOW = 0x00000080;
        const uint WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// The 8 in the text matches the cap in CollectWindow (actions.Count &lt; 8).
        /// </summary>
        const string NOTE_OVERFLOW = "Not shown: too many ZalvaTix shapes\nOnly the first 8 on a slide are displayed";
        const string NOTE_CONFLICT = "Conflict: several action links to the same poll\nThe last one to load wins";
        const string NOTE_EMPTY = "No link in this shape's Alt Text\nPaste the poll's presentation link there";
        const string NOTE_MALFORMED = "Not a link: expected a full https://... URL\nor the keyword \"info\"";
        const string NOTE_BLOCKED = "Blocked: this link will not be loaded\nOnly https links to zalvatix.com are shown";
        const uint COL_PILL_BG = 0x00FFFFFF;
        const uint COL_PILL_TEXT = 0x00303030;
        const uint COL_PILL_LINK = 0x00A8590A;
        /// <summary>
        /// Without this edge, the white pill would not stand out from a white slide.
        /// </summary>
        const uint COL_PILL_EDGE = 0x00A0A0A0;  // a 1 px frame, so the white pill shows on a white slide
        const string PILL_LINK = "View";
        const string PILL_CLOSE = "✕";  // U+2715

        /// <summary>
        /// The one window procedure for the anchor, badge frames, badge pills and update pills,
        /// since all use BADGE_CLASS. Update pills are matched first because their handles are also
        /// in pillByHwnd.
        /// </summary>
        static IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp)
        {
            switch (msg)
            {
                case WM_TIMER:
                    // Exceptions are swallowed so the timer keeps firing. A repeated failure is
                    // logged once until its message changes.
                    try { Refresh(); }
                    catch (Exception e)
                    {
                        // Once per distinct message, however many ticks later.
                        if (e.Message != lastTickError) { lastTickError = e.Message; Connect.LogError("badges: tick failed: " + e.Message); }
                    }
                    return IntPtr.Zero;
                case WM_NCHITTEST:
                    // Badges are not ours to click: the shape under them owns the gesture.
                    if (IsUpdatePill(hwnd)) return new IntPtr(HTCLIENT);
                    // Hit testing falls through to whatever lies beneath, so clicks and hovers
                    // over a badge reach the slide rather than the badge.
                    return new IntPtr(HTTRANSPARENT);
                case WM_ERASEBKGND:
                    // Claiming the erase stops DefWindowProcW from filling the class's accent
                    // background first, which would flash before the pill's own paint. Badge
                    // frames and pills still get that erase, in their accent colour.
                    if (IsUpdatePill(hwnd)) return new IntPtr(1);  // WM_PAINT paints all of it
                    break;
                case WM_OPEN_CARD:
                    // Posted by the pill's click, so the card opens outside the mouse message.
                    try { Connect.OpenStatusCard(); }
                    catch (Exception e) { Connect.LogError("badges: opening the card failed: " + e.Message); }
                    return IntPtr.Zero;
                case WM_LBUTTONDOWN:
                    if (IsUpdatePill(hwnd))
                    {
                        POINT ui;
                        // If the cursor cannot be mapped into the pill, the click is dropped.
                        if (!PillClientPoint(hwnd, out ui)) return IntPtr.Zero;
                        try { PillClick(hwnd, ui.x, ui.y); }
                        catch (Exception e) { Connect.LogError("badges: pill click failed: " + e.Message); }
                        return IntPtr.Zero;
                    }
                    break;
                case WM_SETCURSOR:
                    // A pointing hand over the link text alone.
                    {
                        POINT p;
                        if (IsUpdatePill(hwnd) && PillClientPoint(hwnd, out p))
                        {
                            RECT lz;
                            bool hot = pillLinkZone.TryGetValue(hwnd, out lz)
                                && p.x >= lz.left && p.x < lz.right && p.y >= lz.top && p.y < lz.bottom;
                            // Returning 1 tells Windows the cursor is set, so the class's null
                            // cursor does not replace it.
                            SetCursor(LoadCursorW(IntPtr.Zero, hot ? IDC_HAND : IDC_ARROW));
                            return new IntPtr(1);
                        }
                        break;
                    }
                case WM_PAINT:
                    // This must stay ahead of the pillByHwnd lookup: an update pill is also
                    // registered as a pill there and would otherwise be painted as a badge.
                    if (IsUpdatePill(hwnd))
                    {
                        try { PaintUpdatePill(hwnd); }
                        catch { }
                        return IntPtr.Zero;
                    }
                    bool pillMine;
                    if (pillByHwnd.TryGetValue(hwnd, out pillMine))
                    {
                        // Paint errors are swallowed. The painters' finally blocks still call
                        // EndPaint, so the region is validated and WM_PAINT does not repeat.
                        try { if (pillMine) PaintPill(hwnd); else PaintFrame(hwnd); } catch { }
                        return IntPtr.Zero;
                    }
                    break;
            }
            return DefWindowProcW(hwnd, msg, wp, lp);
        }

        /// <summary>
        /// One timer pass. It resolves the show window, forgets a dead show, nudges editors to the
        /// show's start slide, clears the per-tick caches, then collects what is wanted and
        /// reconciles the windows to it.
        /// </summary>
        static void Refresh()
        {
            tick++;
            lastTickAt = Environment.TickCount;
            var desired = new List<Desired>();
            // Without an application everything is hidden and desired stays empty.
            if (app == null) { HideAll(); return; }

            // The show's HWND may not be readable when SetShow runs, so it is retried each tick
            // until it arrives. The warning is logged only once.
            if (showRunning && showHwnd == IntPtr.Zero && show != null)
            {
                try
                {
                    showHwnd = new IntPtr(show.HWND);
                    loggedShowHandle = false;
                }
                catch (Exception e)
                {
                    if (!loggedShowHandle)
                    {
                        loggedShowHandle = true;
                        Connect.LogWarn("badges: the running show will not say which window it is (" + e.Message + ") - it cannot be let go of until it does");
                    }
                }
            }
            // The show window was destroyed without a SetShow(null), so the show is treated as
            // over.
            if (showRunning && showHwnd != IntPtr.Zero && !IsWindow(showHwnd))
                ForgetShow();

            if (showRunning)
                SyncEditorsToShowStart();

            // Both caches are cleared before CollectEditWindows refills the splits, which ClipFor
            // reads during reconcile.
            clipByOwner.Clear();   // bounds are recomputed below
            splitByOwner.Clear();
            CollectEditWindows(desired);
            Reconcile(desired);
        }

        // The watchdog only hides; the flags are brought in line here, on our own thread.
        static void AdoptWatchdogHides()
        {
            // The list is swapped out under the lock so the watchdog can keep adding. The matching
            // slots are marked hidden, so the following reconcile re-shows any badge that is still
            // wanted, through ShowNoRaise.
            IntPtr[] got;
            lock (watchLock) { if (hiddenByWatch.Count == 0) return; got = hiddenByWatch.ToArray(); hiddenByWatch.Clear(); }
            bool cleared = false;
            for (int i = 0; i < pool.Count; i++)
            {
                BadgeWin b = pool[i];
                bool mine = false; foreach (IntPtr g in got) if (g == b.ownerFrame) { mine = true; break; }
                if (!mine) continue;
                b.visible = false; b.frameVisible = false;
                cleared = true;
            }
            // Hidden windows change the stacks, so the next ApplyZOrder must restack.
            if (cleared) zApplied.Clear();
        }

        static void PublishWatchedFrames()
        {
            // Groups our windows by root frame. Badge windows use the slot's ownerFrame, and
            // update pills use RootOf of their owner.
            var frames = new Dictionary<IntPtr, List<IntPtr>>();
            for (int i = 0; i < pool.Count; i++)
            {
                BadgeWin b = pool[i];
                if (b.ownerFrame == IntPtr.Zero) continue;
                List<IntPtr> ours;
                if (!frames.TryGetValue(b.ownerFrame, out ours)) frames[b.ownerFrame] = ours = new List<IntPtr>();
                if (b.frame != IntPtr.Zero) ours.Add(b.frame);
                if (b.pill != IntPtr.Zero) ours.Add(b.pill);
            }
            // The update pills hang from the same frames.
            watchPillOwners.Clear(); watchPillHwnds.Clear();
            pills.CopyWindows(watchPillOwners, watchPillHwnds);
            for (int i = 0; i < watchPillOwners.Count; i++)
            {
                IntPtr root = RootOf(watchPillOwners[i]);
                if (root == IntPtr.Zero) continue;
                List<IntPtr> ours;
                if (!frames.TryGetValue(root, out ours)) frames[root] = ours = new List<IntPtr>();
                ours.Add(watchPillHwnds[i]);
            }
            var list = new List<WatchedFrame>();
            foreach (KeyValuePair<IntPtr, List<IntPtr>> kv in frames)
                list.Add(new WatchedFrame { frame = kv.Key, ours = kv.Value.ToArray() });
            // A new array is published by replacing the volatile reference, so the watchdog only
            // ever reads a finished snapshot and never a list being filled.
            watched = list.ToArray();
        }

        // Bumped on every Stop, so a replaced watch thread ends on its own.
        static volatile int watchGeneration;
        /// <summary>
        /// The watchdog's current snapshot, replaced whole by PublishWatchedFrames and emptied by
        /// StopWatchdog.
        /// </summary>
        static volatile WatchedFrame[] watched = new WatchedFrame[0];
        // The watchdog thread's handoff point: frames it hid our windows for.
        static readonly object watchLock = new object();
        /// <summary>
        /// Frames the watchdog hid windows for, waiting for AdoptWatchdogHides. Access goes through
        /// watchLock.
        /// </summary>
        static readonly List<IntPtr> hiddenByWatch = new List<IntPtr>();
        /// <summary>
        /// Scratch lists filled by pills.CopyWindows as parallel owner and pill lists.
        /// </summary>
        static readonly List<IntPtr> watchPillOwners = new List<IntPtr>();
        static readonly List<IntPtr> watchPillHwnds = new List<IntPtr>();

        static void StartWatchdog()
        {
            // The thread keeps the generation it was started with and loops only while it still
            // matches, so one Stop ends it.
            int gen = ++watchGeneration;
            new System.Threading.Thread(() => WatchFrames(gen)) { IsBackground = true, Name = "ZalvaTix frame watch" }.Start();
        }

        static void StopWatchdog()
        {
            // Bumping the generation ends the running thread within about one 100 ms sleep.
            // Pending hides are discarded with the snapshot.
            watchGeneration++;
            watched = new WatchedFrame[0];
            lock (watchLock) hiddenByWatch.Clear();
        }

        // Hides our windows as soon as the frame they hang from leaves the screen.
        static void WatchFrames(int gen)
        {
            // Acts only on a change. A frame seen for the first time, or one whose off-screen
            // state flipped, is examined; only a switch to off hides anything. A frame that stays
            // off is not hidden again each pass.
            var wasOffScreen = new Dictionary<IntPtr, bool>();
            bool said = false;
            while (gen == watchGeneration)
            {
                try
                {
                    lastWatchAt = Environment.TickCount;
                    WatchedFrame[] now = watched;
                    foreach (WatchedFrame f in now)
                    {
                        if (f.frame == IntPtr.Zero) continue;
                        // Off means the handle is no longer a window or the window is not visible.
                        bool off = !IsWindow(f.frame) || !IsWindowVisible(f.frame);
                        bool was;
                        if (!wasOffScreen.TryGetValue(f.frame, out was) || was != off)
                        {
                            wasOffScreen[f.frame] = off;
                            if (off)
                            {
                                int hid = 0;
                                foreach (IntPtr o in f.ours)
                                    if (OursAndAlive(o)) { ShowWindowAsync(o, SW_HIDE); hid++; }
                                // The frame is recorded once, so the timer thread can bring its
                                // visibility flags in line.
                                lock (watchLock) if (!hiddenByWatch.Contains(f.frame)) hiddenByWatch.Add(f.frame);
                                Connect.Log("watch: frame " + f.frame + " left the screen - hid " + hid + " of ours");
                            }
                        }
                    }
                    // A frame gone from the registry is gone from here too.
                    List<IntPtr> vanished = null;
                    foreach (KeyValuePair<IntPtr, bool> kv in wasOffScreen)
                    {
                        bool named = false;
                        foreach (WatchedFrame f in now) if (f.frame == kv.Key) { named = true; break; }
                        if (!named) (vanished ?? (vanished = new List<IntPtr>())).Add(kv.Key);
                    }
                    if (vanished != null) foreach (IntPtr h in vanished) wasOffScreen.Remove(h);
                    // A successful pass re-arms the failure log.
                    said = false;
                }
                catch (Exception e)
                {
                    if (!said)
                    {
                        said = true;
                        Connect.LogWarn("watch: the frame watch failed (" + e.Message + ") - our windows may outlive their frame until it recovers");
                    }
                }
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Clears the show state that SetShow set. The editor sync stops too, since
        /// SyncEditorsToShowStart returns when show is null.
        /// </summary>
        static void ForgetShow()
        {
            Connect.LogWarn("badges: the slideshow window is gone and no SlideShowEnd arrived - treating the show as over");
            show = null;
            showRunning = false;
            showHwnd = IntPtr.Zero;
        }

        /// <summary>
        /// Walks every document window. It records live owners and deck ids, asks FrameLayout
        /// whether the window's frame can carry our chrome, and defers the update pill with a
        /// reason when it cannot. Otherwise it reads the slide, pane type and splits, then calls
        /// CollectWindow and SyncUpdatePill. With EditBadges off, only installed markers are
        /// badged.
        /// </summary>
        static void CollectEditWindows(List<Desired> desired)
        {
            if (app == null) return;
            bool onlyInstalled = !Connect.EditBadges;
            // This stays false until the walk finishes, so a throw mid-walk leaves ReconcileCore
            // treating the owner list as partial.
            liveOwnersComplete = false;
            try
            {
                var live = new HashSet<IntPtr>();
                var liveDecks = new HashSet<long>();
                bool enumerated = true;
                bool allDecksAdmitted = true;
                foreach (PP.DocumentWindow wn in app.Windows)
                {
                    IntPtr owner;
                    try { owner = new IntPtr(wn.HWND); }
                    catch { enumerated = false; continue; }
                    if (!IsWindow(owner)) continue;
                    live.Add(owner);
                    var probe = new DeckProbe(wn);
                    long deckId = probe.DeckId;
                    // A deck id of 0 means unknown. It is then passed on as namedThemAll = false,
                    // so RetainOnly is told that not every live deck was named.
                    if (deckId != 0) liveDecks.Add(deckId); else allDecksAdmitted = false;
                    SlideArea area = SlideAreaOf(owner);
                    if (!FrameLayout.DrawsOurChrome(area))
                    {
                        pills.Defer(owner, area == SlideArea.NotAnEditor
                            ? "the presenter window is not one we draw on"
                            : IsWindowVisible(RootOf(owner))
                                ? "the window is showing a full-page view, not slides"
                                : "the window itself is not on screen");
                        continue;
                    }
                    try
                    {
                        PP.Slide ps = null;
                        int slideId = 0;
                        try { ps = wn.View.Slide as PP.Slide; } catch { }
                        if (ps != null) { try { slideId = ps.SlideID; } catch { } }
                        int paneType = 0;
                        try { paneType = (int)wn.Panes[1].ViewType; } catch { }
                        int splitH = 0, splitV = 0;
                        try { splitH = wn.SplitHorizontal; } catch { }
                        try { splitV = wn.SplitVertical; } catch { }
                        // Stored before CollectWindow so that ClipFor can use the splits later in
                        // this pass.
                        splitByOwner[owner] = new[] { splitH, splitV };
                        CollectWindow(wn, owner, probe, ps, slideId, paneType, onlyInstalled, desired);
                        SyncUpdatePill(wn, owner, probe, slideId, paneType);
                    }
                    catch { }
                }
                // No full enumeration, nothing reaped this tick.
                if (enumerated) ReapPills(live, liveDecks, allDecksAdmitted);
                liveOwners.Clear();
                foreach (IntPtr o in live) liveOwners.Add(o);
                liveOwnersComplete = enumerated;
                loggedCollectFailed = false;
            }
            catch (Exception e)
            {
                if (!loggedCollectFailed)
                {
                    loggedCollectFailed = true;
                    Connect.Log("badges: the document windows could not be enumerated (" + e.Message + ") - this pass draws nothing");
                }
            }
        }

        static bool loggedCollectFailed;

        static void SyncUpdatePill(PP.DocumentWindow wn, IntPtr owner, DeckProbe probe, int paneSlideId, int paneLayout)
        {
            ScreenBox slide;
            string text;
            string gate = PillGate(wn, owner, probe, paneSlideId, paneLayout, out slide, out text);
            if (gate != null) { pills.Defer(owner, gate); return; }
            pills.Place(owner, slide, text);
        }

        // Why there may be no update pill in this window right now, or null if there may be.
        static string PillGate(PP.DocumentWindow wn, IntPtr owner, DeckProbe probe, int paneSlideId, int paneLayout,
                               out ScreenBox slide, out string text)
        {
            // Saw and Named run before any early return, so the dismissal records see every window
            // on every tick whatever the gate decides. The checks then run cheapest first; the
            // calibration and slide size come last.
            slide = default(ScreenBox);
            long deckId = probe.DeckId;
            pillDismissed.Saw(owner, deckId);
            pillDismissed.Named(owner, deckId);
            text = Connect.PillText;
            if (text == null) return "nothing to offer";
            if (wn.ViewType != PP.PpViewType.ppViewNormal) return "not the normal view";
            if (pillDismissed.Contains(deckId)) return "dismissed for this deck session";
            if (!decks.IsOurs(probe)) return "no ZalvaTix shape in this deck";
            RECT rect;
            if (!GetPhysicalWindowRect(owner, out rect)) return "no window rect";
            Calib c = calibs.Take(owner, paneSlideId, paneLayout, new CalibProbe(wn, owner), Box(rect), tick);
            if (c == null) return "no calibration yet (slide pane not active?)";
            if (c.sx <= 0 || c.sy <= 0) return "calibration not usable";
            double width, height;
            try { var ps = wn.Presentation.PageSetup; width = ps.SlideWidth; height = ps.SlideHeight; }
            catch { return "no slide size"; }
            // The calibration remembers the owner rect it was taken against. Shifting by how far
            // the window has since moved keeps the box on the slide. For example, origin ax 500
            // taken at owner.left 100, with the window now at 140, gives dx 40 and a slide left of
            // 540; a 960 pt wide slide at sx 0.75 spans 720 px.
            double dx = rect.left - c.owner.left, dy = rect.top - c.owner.top;
            slide = new ScreenBox(
                (int)Math.Round(c.ax + dx), (int)Math.Round(c.ay + dy),
                (int)Math.Round(c.ax + dx + width * c.sx), (int)Math.Round(c.ay + dy + height * c.sy));
            return null;
        }

        // Forget every record whose window or deck is gone.
        static void ReapPills(HashSet<IntPtr> live, HashSet<long> liveDecks, bool namedThemAll)
        {
            // Everything keyed by a window or deck that is no longer live is forgotten here. This
            // includes the owners LogFrameShapeOnce has described, which frees room under its cap.
            decks.RetainOnly(liveDecks, namedThemAll);
            pillDismissed.RetainOnly(live, liveDecks, namedThemAll);
            pills.RetainOnly(live);
            calibs.RetainOnly(live);
            loggedFrameShape.RemoveWhere(h => !live.Contains(h));
        }

        /// <summary>
        /// Converts a Win32 RECT to ScreenBox with the same four edges.
        /// </summary>
        static ScreenBox Box(RECT r) { return new ScreenBox(r.left, r.top, r.right, r.bottom); }

        // What part of the screen our windows may paint for this owner.
        static ClipBound ClipFor(IntPtr owner)
        {
            // The owner's window rect is intersected with its parent's, then refined by the slide
            // pane worked out from the client rect, the split sizes and the scrollbar widths at
            // the owner's DPI. Without a parent or a readable rect, known stays false. Each result
            // is cached in clipByOwner for the rest of the tick.
            ClipBound e;
            if (clipByOwner.TryGetValue(owner, out e)) return e;
            e = default(ClipBound);
            RECT owf, prf;
            IntPtr parent = GetParent(owner);
            if (parent != IntPtr.Zero && GetPhysicalWindowRect(owner, out owf) && GetPhysicalWindowRect(parent, out prf))
            {
                e.known = true;
                e.box = ChromeClip.Intersect(Box(owf), Box(prf));

                // The slide pane, inside the client, minus the scrollbars at the window's own DPI.
                int[] split;
                if (splitByOwner.TryGetValue(owner, out split))
                {
                    int sbw = 0, sbh = 0;
                    try
                    {
                        // The scrollbar sizes are taken at the window's own DPI. A zero DPI leaves
                        // them at 0, so no room is taken off for scrollbars.
                        int dpi = GetDpiForWindow(owner);
                        if (dpi > 0) { sbw = GetSystemMetricsForDpi(SM_CXVSCROLL, dpi); sbh = GetSystemMetricsForDpi(SM_CYHSCROLL, dpi); }
                    }
                    catch { }
                    RECT cR;
                    ScreenBox pane;
                    // If the client rect cannot be read, the whole window rect stands in for it.
                    bool paneKnown = ChromeClip.PaneBound(GetPhysicalClientRect(owner, out cR) ? Box(cR) : Box(owf), split[0], split[1], sbw, sbh, out pane);
                    e.box = ChromeClip.Refine(e.box, pane, paneKnown);
                }
            }
            clipByOwner[owner] = e;
            return e;
        }

        static IntPtr Clipped(IntPtr shape, bool clipped, ScreenBox clip)
        {
            // With no clip, the region is returned unchanged. A zero shape means the whole window,
            // so the clip rectangle alone becomes the region. Otherwise the shape is narrowed in
            // place and the temporary rectangle deleted. The returned handle goes straight to
            // SetWindowRgn, which takes it over when the call succeeds.
            if (!clipped) return shape;
            IntPtr r = CreateRectRgn(clip.left, clip.top, clip.right, clip.bottom);
            if (shape == IntPtr.Zero) return r;
            CombineRgn(shape, shape, r, RGN_AND);
            DeleteObject(r);
            return shape;
        }

        // The monitor's effective DPI, or 0 when it cannot be read.
        static int MonitorDpi(IntPtr owner)
        {
            // Type 0 asks GetDpiForMonitor for the effective DPI. The call runs under physical
            // awareness, and any failure or zero yields 0.
            IntPtr prev = PhysicalDpi();
            try
            {
                IntPtr m = MonitorFromWindow(owner, MONITOR_DEFAULTTONEAREST);
                uint x, y;
                if (GetDpiForMonitor(m, 0, out x, out y) == 0 && x > 0) return (int)x;
            }
            catch { }
            finally { RestoreDpi(prev); }
            return 0;
        }

        // Switches this thread to per-monitor v2 awareness, returning the context it displaced.
        static IntPtr PhysicalDpi()
        {
            // Returns the previous context, or zero if the switch failed; RestoreDpi then does
            // nothing. Every caller pairs the two in try/finally, so the thread's awareness is put
            // back even on a throw.
            return SetThreadDpiAwarenessContext(DPI_PER_MONITOR_AWARE_V2);
        }

        // Restore what PhysicalDpi displaced.
        static void RestoreDpi(IntPtr prev)
        {
            if (prev != IntPtr.Zero) SetThreadDpiAwarenessContext(prev);
        }

        // Window and client rectangles in physical pixels.
        static bool GetPhysicalWindowRect(IntPtr hwnd, out RECT r)
        {
            // GetWindowRect reports physical pixels here only because the thread awareness is
            // switched around the call.
            IntPtr prev = PhysicalDpi();
            try { return GetWindowRect(hwnd, out r); }
            finally { RestoreDpi(prev); }
        }

        static bool GetPhysicalClientRect(IntPtr hwnd, out RECT r)
        {
            IntPtr prev = PhysicalDpi();
            try
            {
                // The client rect starts at 0,0; adding the screen position of the client origin
                // turns it into screen coordinates.
                if (!GetClientRect(hwnd, out r)) return false;
                POINT o = new POINT { x = 0, y = 0 };
                if (!ClientToScreen(hwnd, ref o)) return false;
                r.left += o.x; r.right += o.x; r.top += o.y; r.bottom += o.y;
                return true;
            }
            finally { RestoreDpi(prev); }
        }

        static bool IsUpdatePill(IntPtr hwnd) { return pills.IsPill(hwnd); }

        static bool PillClientPoint(IntPtr hwnd, out POINT pt)
        {
            // The cursor and client coordinates are read under the same awareness the pill was
            // laid out in, so the hit zones line up.
            POINT c = default(POINT);
            bool ok;
            IntPtr prev = PhysicalDpi();
            try
            {
                ok = GetCursorPos(out c) && ScreenToClient(hwnd, ref c);
            }
            finally { RestoreDpi(prev); }
            pt = c;
            return ok;
        }

        // What a shape asks for, in our own drawing terms.
        static void ReadShapeStyle(PP.Shape s, double pxPerPt, ref Desired d)
        {
            // Each group of properties is read in its own try, so a failure keeps that group's
            // defaults and the rest are still read. fontPx is the point size times pxPerPt, so 18
            // pt at 1.3333 px/pt gives 24 px.
            try
            {
                PP.Font f = s.TextFrame.TextRange.Font;
                float size = f.Size;
                if (size > 0) d.fontPx = (int)Math.Round(size * pxPerPt);
                string name = f.Name;
                if (!string.IsNullOrEmpty(name)) d.fontName = name;
                d.fontBold = f.Bold == Microsoft.Office.Core.MsoTriState.msoTrue;
                d.fontItalic = f.Italic == Microsoft.Office.Core.MsoTriState.msoTrue;
                d.textColor = (uint)f.Color.RGB;
            }
            catch { /* keep the defaults */ }
            try
            {
                // The fill colour is taken only from a visible solid fill; gradients and patterns
                // keep the default background.
                if (s.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue
                    && s.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                    d.bgColor = (uint)s.Fill.ForeColor.RGB;
            }
            catch { }
            d.borderPt = Connect.BorderPt(s);
            if (d.borderPt > 0)
            {
                // Any positive border is at least 1 px, so a hairline stays visible at small zoom.
                d.borderPx = Math.Max(1, (int)Math.Round(d.borderPt * pxPerPt));
                try { d.borderColor = (uint)s.Line.ForeColor.RGB; }
                catch { d.borderColor = COL_ACCENT; }
            }
            double ask = Connect.MarkerRadiusPt(s);
            if (ask > 0)
                d.radiusPx = (int)Math.Round((ask + d.borderPt / 2) * pxPerPt);
        }

        internal static string InstalledBadgeParams(PP.Shape s, double pxPerPt)
        {
            // Builds a query-string fragment, each part starting with "&" and every value
            // URL-escaped. It starts from the accent defaults and reads the shape's style over
            // them. Size, bold, italic, font, border and radius are added only when set.
            Desired d = new Desired {
                bgColor = COL_ACCENT,
                textColor = COL_TEXT, ringColor = COL_ACCENT,
            };
            ReadShapeStyle(s, pxPerPt, ref d);
            var b = new StringBuilder();
            b.Append("&text=").Append(Uri.EscapeDataString("ZalvaTix · installed"));
            b.Append("&bg=").Append(Uri.EscapeDataString(Css(d.bgColor)));
            b.Append("&fg=").Append(Uri.EscapeDataString(Css(d.textColor)));
            if (d.fontPx > 0) b.Append("&fs=").Append(d.fontPx);
            if (d.fontBold) b.Append("&bold=1");
            if (d.fontItalic) b.Append("&italic=1");
            if (!string.IsNullOrEmpty(d.fontName)) b.Append("&font=").Append(Uri.EscapeDataString(d.fontName));
            if (d.borderPx > 0)
            {
                b.Append("&bw=").Append(d.borderPx);
                b.Append("&bc=").Append(Uri.EscapeDataString(Css(d.borderColor)));
            }
            if (d.radiusPx > 0)
                b.Append("&rad=").Append(d.radiusPx);
            return b.ToString();
        }

        // 0x00BBGGRR -> the HTML colour.
        static string Css(uint colorref)
        {
            // Swaps the COLORREF byte order to HTML order: 0x00CEA829 gives R 29, G A8, B CE, that
            // is "#29A8CE".
            return string.Format("#{0:X2}{1:X2}{2:X2}",
                colorref & 0xFF, (colorref >> 8) & 0xFF, (colorref >> 16) & 0xFF);
        }

        // Half the shape's border width, in points.
        internal static double InstalledBadgeExpandPt(PP.Shape s)
        {
            // This equals the grow CollectWindow applies to installed shapes.
            return Connect.BorderPt(s) / 2.0;
        }

        public static void Start(PP.Application application)
        {
            // A second Start before Stop does nothing.
            if (anchor != IntPtr.Zero) return;
            app = application;
            try
            {
                accentBrush = CreateSolidBrush(COL_ACCENT);
                var wc = new WNDCLASSW
                {
                    lpfnWndProc = wndProc,
                    hInstance = GetModuleHandleW(null),
                    hbrBackground = accentBrush,
                    lpszClassName = BADGE_CLASS
                };
                if (RegisterClassW(ref wc) == 0)
                {
                    int le = Marshal.GetLastWin32Error();
                    // Error 1410 means the class already exists, as after a Stop then Start, since
                    // Stop leaves it registered. The existing class is used as it is.
                    if (le != 1410) { Connect.LogError("badges: RegisterClass failed err=" + le); return; }  // 1410 = already registered
                }
                // A message-only window: it hosts the timer and nothing else.
                anchor = CreateWindowExW(0, BADGE_CLASS, "",
                    WS_POPUP, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
                if (anchor == IntPtr.Zero)
                {
                    Connect.LogError("badges: anchor create failed err=" + Marshal.GetLastWin32Error());
                    return;
                }
                // Timer id 1 every 250 ms. Stop kills it by the same id.
                SetTimer(anchor, 1, 250, IntPtr.Zero);
                StartWatchdog();
                Connect.Log("badges: started");
            }
            catch (Exception e) { Connect.LogError("badges: start failed: " + e.Message); }
        }

        public static void Stop()
        {
            // The watchdog is stopped first, so it no longer reads the snapshot or hides windows
            // while they are destroyed.
            StopWatchdog();
            int t0 = Environment.TickCount;
            var ours = new List<IntPtr>();
            // Our live windows are listed before teardown, so the closing log can count how many
            // survived it.
            foreach (BadgeWin b in pool) { if (OursAndAlive(b.frame)) ours.Add(b.frame); if (OursAndAlive(b.pill)) ours.Add(b.pill); }
            Connect.Log("badges: stop begin, badge windows=" + ours.Count
                + " update pills=" + pills.Count
                + ", last tick " + (lastTickAt == 0 ? "never" : (Environment.TickCount - lastTickAt) + " ms ago")
                + ", last watch " + (lastWatchAt == 0 ? "never" : (Environment.TickCount - lastWatchAt) + " ms ago"));
            try
            {
                if (anchor != IntPtr.Zero)
                {
                    KillTimer(anchor, 1);
                    if (OursAndAlive(anchor)) DestroyWindow(anchor);
                    anchor = IntPtr.Zero;
                }
                foreach (BadgeWin b in pool) DropWindows(b);
                pills.DropAll();
                pool.Clear(); pillByHwnd.Clear();
            }
            catch (Exception e) { Connect.LogError("badges: stop failed: " + e.Message); }
            int left = 0;
            foreach (IntPtr h in ours) if (OursAndAlive(h)) left++;
            Connect.Log("badges: stop done in " + (Environment.TickCount - t0) + " ms, badge windows still alive=" + left);
        }

        public static void SetShow(PP.SlideShowWindow wn)
        {
            // A null window ends the show. A non-null one resets the handle and logging flags,
            // reads the start slide and opens a 12-tick window of about 3 s at 250 ms for the
            // editors to follow.
            show = wn;
            showRunning = wn != null;
            showHwnd = IntPtr.Zero;
            showSyncSlide = 0;
            loggedSyncGaveUp = false;
            loggedShowHandle = false;
            loggedSyncError = false;
            if (showRunning)
            {
                try { showHwnd = new IntPtr(wn.HWND); }
                catch { /* unknown until the tick's read lands */ }
                try { showSyncSlide = wn.View.Slide.SlideIndex; } catch { showSyncSlide = 0; }
                // A negative index is treated like an unreadable one, which disables the sync.
                if (showSyncSlide < 0) showSyncSlide = 0;
                showSyncUntilTick = tick + 12;  // ~3 s at 250 ms
                SyncEditorsToShowStart();
            }
        }

        // Moves the deck's normal-view editors to the slide the show started on.
        static void SyncEditorsToShowStart()
        {
            // Each pass asks every window of the show's deck what ShowSync.Decide wants: send it
            // to the start slide, leave it, or give up and log once. sent records whether any
            // window still needs following. When nothing is pending, showSyncSlide becomes 0 and
            // later ticks return at once.
            PP.SlideShowWindow w = show;
            if (w == null || showSyncSlide <= 0) return;
            bool giveUp = tick >= showSyncUntilTick;
            bool sent = false;
            try
            {
                foreach (PP.DocumentWindow dw in w.Presentation.Windows)
                {
                    bool normal;
                    try { normal = dw.ViewType == PP.PpViewType.ppViewNormal; }
                    catch { sent = !giveUp; continue; }
                    int at = 0;
                    try { at = dw.View.Slide.SlideIndex; } catch { }
                    SyncAction act = ShowSync.Decide(normal, at, showSyncSlide, giveUp);
                    if (act == SyncAction.Send)
                    {
                        sent = true;
                        try { dw.View.GotoSlide(showSyncSlide); } catch { }
                    }
                    else if (act == SyncAction.GiveUp && !loggedSyncGaveUp)
                    {
                        loggedSyncGaveUp = true;
                        Connect.LogWarn("badges: the editor would not follow the show to slide " + showSyncSlide
                            + " (it reports " + at + ") - its markers name the wrong slide for this show");
                    }
                }
            }
            catch (Exception e)
            {
                if (!loggedSyncError)
                {
                    loggedSyncError = true;
                    Connect.LogError("badges: could not sync the editor to the show's start slide - " + e.Message);
                }
                // A failure of the whole walk also keeps trying until the deadline.
                sent = !giveUp;
            }
            if (!sent) showSyncSlide = 0;
        }

        // One window's badges: the markers on its slide and one desired rect each.
        static void CollectWindow(PP.DocumentWindow wn, IntPtr owner, DeckProbe probe, PP.Slide slide, int paneSlideId, int paneLayout, bool onlyInstalled, List<Desired> desired)
        {
            // Reads the slide's shapes once. It tells decks whether this slide has markers and
            // turns the markers into Desired entries. Each entry is a rect mapped through the
            // calibration, plus an optional warning note placed just below its pill.
            if (wn.ViewType != PP.PpViewType.ppViewNormal) return;
            if (slide == null) return;
            RECT rect;
            if (!GetPhysicalWindowRect(owner, out rect)) return;

            // The shape list, read once.
            var markers = new List<KeyValuePair<PP.Shape, string>>();
            bool walked = true;
            try
            {
                foreach (PP.Shape s in slide.Shapes)
                {
                    // Markers are shapes whose name equals "ZalvaTix", ignoring case; the Alt Text
                    // carries the link or keyword.
                    if (!string.Equals(s.Name, "ZalvaTix", StringComparison.OrdinalIgnoreCase)) continue;
                    string alt = "";
                    try { alt = (s.AlternativeText ?? "").Trim(); } catch { }
                    markers.Add(new KeyValuePair<PP.Shape, string>(s, alt));
                }
            }
            catch { walked = false; markers.Clear(); }
            // A failed walk reports NoAnswer rather than NoMarker, so the deck is not judged
            // marker-free from an error.
            SlideLook look = !walked ? SlideLook.NoAnswer : markers.Count > 0 ? SlideLook.Marker : SlideLook.NoMarker;
            if (paneSlideId != 0) decks.ObserveSlide(probe, paneSlideId, look);
            if (look == SlideLook.Marker) Connect.PrewarmOverlay();
            if (markers.Count == 0) return;

            // Links past the per-slide cap are badged but not driven.
            var actions = new List<string>();
            var over = new HashSet<int>();
            int admitted = 0;
            // Up to 8 non-empty link markers become actions. For example, with ten link markers
            // the 9th and 10th go into over and get the overflow note. admitted counts markers
            // that would be drawn; when onlyInstalled is set, only installed ones count.
            for (int i = 0; i < markers.Count; i++)
            {
                string alt = markers[i].Value;
                bool inst = MarkerLink.IsInstalledKeyword(alt);
                if (!onlyInstalled || inst) admitted++;
                if (inst || alt.Length == 0) continue;
                if (actions.Count < 8) actions.Add(alt);
                else over.Add(i);
            }
            if (admitted == 0) return;
            var racing = Connect.RacingPolls(actions);

            // No usable calibration means no badges for this window this tick. The markers are
            // retried on the next one.
            Calib calib = calibs.Take(owner, paneSlideId, paneLayout, new CalibProbe(wn, owner), Box(rect), tick);
            if (calib == null) return;
            if (calib.sx <= 0 || calib.sy <= 0) return;

            // Logged only when calibs judges the mapping changed. The "ambient" rect is read
            // without the physical switch, so it shows the thread's own scaling for comparison.
            if (calibs.WorthLogging(owner, paneSlideId, calib.sx,
                calib.ax - rect.left, calib.ay - rect.top))
            {
                RECT clr; GetWindowRect(owner, out clr);
                Connect.Log(string.Format(
                    "badges: calib slide={14} origin=({0:0.#},{1:0.#}) scale=({2:0.####},{3:0.####}) windowDpi={4} monitorDpi={5} owner physical=({6},{7}) {8}x{9} ambient=({10},{11}) {12}x{13}",
                    calib.ax, calib.ay, calib.sx, calib.sy, GetDpiForWindow(owner), calib.dpi,
                    rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top,
                    clr.left, clr.top, clr.right - clr.left, clr.bottom - clr.top,
                    paneSlideId));
            }
            for (int i = 0; i < markers.Count; i++)
            {
                PP.Shape s = markers[i].Key;
                string alt = markers[i].Value;
                if (onlyInstalled && !MarkerLink.IsInstalledKeyword(alt)) continue;
                int z;
                try { z = s.ZOrderPosition; } catch { z = 0; }
                // A missing or unreadable Z position falls back to the shape-list order.
                if (z <= 0) z = i + 1;
                var want = new Desired {
                    owner = owner,
                    label = BadgeLabel(alt),
                    z = z,
                    bgColor = COL_ACCENT, textColor = COL_TEXT, ringColor = COL_ACCENT
                };
                // A note explains what is wrong with the marker; the ring turns red with it.
                string note = null;
                if (over.Contains(i)) note = NOTE_OVERFLOW;
                else
                    switch (MarkerLink.Classify(alt))
                    {
                        case MarkerKind.Empty: note = NOTE_EMPTY; break;
                        case MarkerKind.Malformed: note = NOTE_MALFORMED; break;
                        case MarkerKind.Blocked: note = NOTE_BLOCKED; break;
                        default: if (Connect.IsRacing(racing, alt)) note = NOTE_CONFLICT; break;
                    }
                if (note != null) want.ringColor = COL_WARN;

                double grow = 0;
                if (MarkerLink.IsInstalledKeyword(alt))
                {
                    // An installed shape: the badge fills the shape, in its own style,
                    // grown by half the border so it covers the outline.
                    want.fill = true;
                    // Points convert to pixels with the vertical scale, both for font size and
                    // border.
                    ReadShapeStyle(s, calib.sy, ref want);
                    grow = want.borderPt / 2.0;
                }

                RECT desiredRect = new RECT();
                // Slide points map to pixels as origin plus scale × points. For example, ax 200,
                // sx 0.5, Left 100, Width 300 and grow 1 give left round(249.5) = 250 and right
                // round(400.5) = 400, both by to-even rounding.
                desiredRect.left = (int)Math.Round(calib.ax + calib.sx * (s.Left - grow));
                desiredRect.top = (int)Math.Round(calib.ay + calib.sy * (s.Top - grow));
                desiredRect.right = (int)Math.Round(calib.ax + calib.sx * (s.Left + s.Width + grow));
                desiredRect.bottom = (int)Math.Round(calib.ay + calib.sy * (s.Top + s.Height + grow));
                // A shape that maps to an empty or inverted rect, such as zero width, is skipped.
                if (desiredRect.right <= desiredRect.left || desiredRect.bottom <= desiredRect.top) continue;
                want.rect = desiredRect;
                desired.Add(want);

                // The note sits just below the badge's pill.
                if (note != null)
                {
                    int dpi = GetDpiForWindow(owner);
                    if (dpi <= 0) dpi = 96;
                    int pw, ph;
                    PillSize(want.label, dpi, out pw, out ph);
                    // The note starts under the badge's pill, with a gap of 2 px at 96 DPI scaling
                    // with DPI (3 px at 144) and never below 1 px.
                    int ny = want.rect.top + ph + Math.Max(1, dpi * 2 / 96);
                    desired.Add(new Desired {
                        owner = owner, label = note, pillOnly = true,
                        z = z, bgColor = COL_WARN, textColor = COL_TEXT, ringColor = COL_WARN,
                        rect = new RECT { left = want.rect.left, top = ny, right = want.rect.left + 1, bottom = ny + 1 }
                    });
                }
            }
        }

        static string MarkerLabel(string alt) { return Label(alt, false); }
        static string BadgeLabel(string alt) { return Label(alt, true); }
        /// <summary>
        /// The brand prefix applies only when branded. Info and installed always read as branded. A
        /// link with a numeric question gives, for example, "Question 3 · reveal (view only)".
        /// Question 0 means the QR code, whose only suffix is "stop" for an action link. A link
        /// without a numeric question is the result screen.
        /// </summary>
        static string Label(string alt, bool branded)
        {
            string pre = branded ? "ZalvaTix · " : "";
            switch (MarkerLink.Classify(alt))
            {
                case MarkerKind.Empty: return pre + "no link";
                case MarkerKind.Info: return "ZalvaTix · info";
                case MarkerKind.Installed: return "ZalvaTix · installed";
                case MarkerKind.Malformed: return pre + "not a link";
                case MarkerKind.Blocked: return pre + "blocked link";
            }
            var p = Connect.ParseLink(alt);
            int q;
            if (p.Question == null || !int.TryParse(p.Question, out q))
                return pre + "result screen";
            var sb = new StringBuilder(pre);
            sb.Append(q == 0 ? "QR code" : "Question " + q);
            if (q == 0) { if (p.Action) sb.Append(SEP).Append("stop"); }
            else if (p.Reveal) sb.Append(SEP).Append(p.Action ? "reveal" : "reveal (view only)");
            else if (p.Action) sb.Append(SEP).Append("start");
            return sb.ToString();
        }
        /// <summary>
        /// The separator between label parts.
        /// </summary>
        const string SEP = " · ";

        static void UpdatePillSize(string text, int dpi, out int w, out int h)
        {
            // The layout runs pad, icon, pad, text, gap, link, gap, close, pad. At 96 DPI that is
            // icon 16, pad 8 and gap 12. LayoutUpdatePill repeats this arithmetic, and the two
            // must stay equal or the hit zones drift from the drawing.
            int icon = 16 * dpi / 96;
            int ti, th; MeasureLabel(text, dpi, out ti, out th);
            int ai, ah; MeasureLabel(PILL_LINK, dpi, out ai, out ah);
            int xi, xh; MeasureLabel(PILL_CLOSE, dpi, out xi, out xh);
            int pad = Math.Max(6, 8 * dpi / 96);
            int gap = pad * 3 / 2;
            w = pad + icon + pad + ti + gap + ai + gap + xi + pad;
            // The height is the tallest of icon, text and link, plus vertical padding of at least
            // 4 px (5 px at 96 DPI).
            h = Math.Max(icon, Math.Max(th, ah)) + 2 * Math.Max(4, 5 * dpi / 96);
        }

        // Records the pill's link and close zones for this size (hit-test + paint agree).
        static void LayoutUpdatePill(IntPtr hwnd, string text, int dpi, int w, int h)
        {
            // The link zone starts right after the text and its gap. The close zone runs from the
            // close glyph to the pill's right edge, taking in the last pad. Both zones are full
            // height. The text and DPI are stored so painting uses the same values.
            int icon = 16 * dpi / 96;
            int pad = Math.Max(6, 8 * dpi / 96);
            int ti, th; MeasureLabel(text, dpi, out ti, out th);
            int ai, ah; MeasureLabel(PILL_LINK, dpi, out ai, out ah);
            int xi, xh; MeasureLabel(PILL_CLOSE, dpi, out xi, out xh);
            int gap = pad * 3 / 2;
            int lx = pad + icon + pad + ti + gap;
            var link = new RECT { left = lx, top = 0, right = lx + ai, bottom = h };
            int cx = w - pad - xi;
            var close = new RECT { left = cx, top = 0, right = w, bottom = h };
            pillLinkZone[hwnd] = link;
            pillCloseZone[hwnd] = close;
            pillText[hwnd] = text;
            pillDpi[hwnd] = dpi;
        }

        static void PaintUpdatePill(IntPtr hwnd)
        {
            // Paints in layers: the whole client in the edge colour, then the white body inset by
            // border1 with its corners rounded, then the icon, text, underlined link and close
            // glyph at the positions stored by LayoutUpdatePill.
            PAINTSTRUCT ps;
            IntPtr dc = BeginPaint(hwnd, out ps);
            try
            {
                RECT cr; GetClientRect(hwnd, out cr);
                int dpi;
                if (!pillDpi.TryGetValue(hwnd, out dpi) || dpi <= 0) dpi = GetDpiForWindow(hwnd);
                if (dpi <= 0) dpi = 96;
                int border1 = Math.Max(1, (int)Math.Round(dpi / 96.0));
                // The body's corner radius is half the one-line pill height, less the edge width,
                // so the body sits inside the rounded outline.
                int corner = Math.Max(0, PillCorner(dpi) / 2 - border1);

                FillRect(dc, ref cr, BrushFor(COL_PILL_EDGE));
                IntPtr outer = corner > 0
                    ? CreateRoundRectRgn(border1, border1, cr.right - border1 + 1, cr.bottom - border1 + 1, 2 * corner, 2 * corner)
                    : CreateRectRgn(border1, border1, cr.right - border1, cr.bottom - border1);
                FillRgn(dc, outer, BrushFor(COL_PILL_BG));
                DeleteObject(outer);

                int icon = 16 * dpi / 96;
                int pad = Math.Max(6, 8 * dpi / 96);
                IntPtr warn = WarningIcon(icon);
                if (warn != IntPtr.Zero)
                    DrawIconEx(dc, pad, (cr.bottom - icon) / 2, warn, icon, icon, 0, IntPtr.Zero, DI_NORMAL);

                SetBkMode(dc, BKMODE_TRANSPARENT);
                IntPtr oldFont = SelectObject(dc, Font(dpi));

                string text;
                // Before the first layout, the current text is used directly.
                if (!pillText.TryGetValue(hwnd, out text)) text = Connect.PillText ?? "";
                int ti, th; MeasureLabel(text, dpi, out ti, out th);
                int ty = (cr.bottom - th) / 2;
                SetTextColor(dc, COL_PILL_TEXT);
                TextOutW(dc, pad + icon + pad, ty, text, text.Length);

                RECT link, close;
                if (pillLinkZone.TryGetValue(hwnd, out link))
                {
                    SetTextColor(dc, COL_PILL_LINK);
                    TextOutW(dc, link.left, ty, PILL_LINK, PILL_LINK.Length);
                    // The link's underline is border1 thick, drawn along the bottom of the text
                    // line.
                    var t = new RECT { left = link.left, top = ty + th - border1, right = link.right, bottom = ty + th };
                    FillRect(dc, ref t, BrushFor(COL_PILL_LINK));
                }
                if (pillCloseZone.TryGetValue(hwnd, out close))
                {
                    SetTextColor(dc, COL_PILL_TEXT);
                    TextOutW(dc, close.left, ty, PILL_CLOSE, PILL_CLOSE.Length);
                }
                SelectObject(dc, oldFont);
            }
            catch { }
            finally { EndPaint(hwnd, ref ps); }
        }

        static IntPtr WarningIcon(int px)
        {
            // Cached per size, including a zero handle when no icon is found.
            IntPtr h;
            if (warnIcons.TryGetValue(px, out h)) return h;
            h = BrandIcon.GetNamed(Connect.AddinDir, "warning-", px);
            warnIcons[px] = h;
            return h;
        }

        // The close zone dismisses the pill for this deck session; the link opens the status card.
        static void PillClick(IntPtr hwnd, int x, int y)
        {
            // The close zone is tested first. It dismisses the pill for the owner's deck and hides
            // the window; a pill with no known owner ignores the click.
            RECT hit;
            if (pillCloseZone.TryGetValue(hwnd, out hit) && x >= hit.left && x < hit.right && y >= hit.top && y < hit.bottom)
            {
                IntPtr owner = pills.OwnerOf(hwnd);
                if (owner != IntPtr.Zero)
                {
                    pillDismissed.Dismiss(owner, pillDismissed.DeckFor(owner));
                    ShowWindow(hwnd, SW_HIDE);
                    Connect.LogInfo("badges: update pill dismissed for this deck session");
                }
                return;
            }
            if (pillLinkZone.TryGetValue(hwnd, out hit) && x >= hit.left && x < hit.right && y >= hit.top && y < hit.bottom)
            {
                Connect.LogInfo("badges: update pill -> Status card");
                // Posted rather than called, so the card opens after this mouse message has
                // returned.
                PostMessageW(hwnd, WM_OPEN_CARD, IntPtr.Zero, IntPtr.Zero);
            }
        }

        static void PaintPill(IntPtr hwnd)
        {
            // Bordered fill badges paint the border colour over the whole client and then the
            // background inside, with an inner radius of radiusPx less the border. Without that
            // room, or for plain pills, the client is filled flat. The window region supplies the
            // outer rounding.
            PAINTSTRUCT ps;
            IntPtr dc = BeginPaint(hwnd, out ps);
            try
            {
                BadgeWin b = FindByPill(hwnd);
                RECT r; GetClientRect(hwnd, out r);
                int border = b != null && b.fill ? b.borderPx : 0;
                if (border > 0 && r.right > 2 * border && r.bottom > 2 * border)
                {
                    FillRect(dc, ref r, BrushFor(b.borderColor));
                    int c = Math.Max(0, b.radiusPx - border);
                    IntPtr inner = c > 0
                        ? CreateRoundRectRgn(border, border, r.right - border + 1, r.bottom - border + 1, 2 * c, 2 * c)
                        : CreateRectRgn(border, border, r.right - border, r.bottom - border);
                    FillRgn(dc, inner, BrushFor(b.bgColor));
                    DeleteObject(inner);
                }
                else FillRect(dc, ref r, BrushFor(b != null ? b.bgColor : COL_ACCENT));
                SetBkMode(dc, BKMODE_TRANSPARENT);
                SetTextColor(dc, b != null ? b.textColor : COL_TEXT);
                int dpi = GetDpiForWindow(hwnd);
                if (dpi <= 0) dpi = 96;
                // A shape font is used only when the badge has a pixel size; otherwise the default
                // 9 pt font at this DPI.
                IntPtr hf = b != null && b.fontPx > 0
                    ? FontFor(b.fontName ?? "Segoe UI", b.fontPx, b.fontBold, b.fontItalic)
                    : Font(dpi);
                IntPtr old = SelectObject(dc, hf);
                string label = b != null && b.label != null ? b.label : "ZalvaTix";
                uint fmt = DT_CENTER | DT_NOPREFIX;
                // Multi-line labels are drawn top-aligned below PadY, since DT_VCENTER works only
                // with single-line text.
                if (IsMultiLine(label)) r.top += PadY(dpi);
                else fmt |= DT_VCENTER | DT_SINGLELINE;
                DrawTextW(dc, label, -1, ref r, fmt);
                SelectObject(dc, old);
            }
            finally { EndPaint(hwnd, ref ps); }
        }

        static void PaintFrame(IntPtr hwnd)
        {
            PAINTSTRUCT ps;
            IntPtr dc = BeginPaint(hwnd, out ps);
            try
            {
                // Fills the whole client; the window region cut in ReconcileCore leaves only the
                // ring showing.
                BadgeWin b = FindByFrame(hwnd);
                RECT r; GetClientRect(hwnd, out r);
                FillRect(dc, ref r, BrushFor(b != null ? b.ringColor : COL_ACCENT));
            }
            finally { EndPaint(hwnd, ref ps); }
        }

        static BadgeWin FindByPill(IntPtr pillHwnd)
        {
            foreach (BadgeWin b in pool) if (b.pill == pillHwnd) return b;
            return null;
        }

        static BadgeWin FindByFrame(IntPtr frameHwnd)
        {
            foreach (BadgeWin b in pool) if (b.frame == frameHwnd) return b;
            return null;
        }

        static IntPtr BrushFor(uint color)
        {
            // One brush per colour, made on first use. Accent reuses the class brush.
            if (color == COL_ACCENT) return accentBrush;
            IntPtr br;
            if (brushes.TryGetValue(color, out br)) return br;
            br = CreateSolidBrush(color);
            brushes[color] = br;
            return br;
        }

        static IntPtr FontFor(string name, int px, bool bold, bool italic)
        {
            // A key such as "bi|24|Calibri" separates weight, slant, size and face.
            string key = (bold ? "b" : "n") + (italic ? "i|" : "|") + px + "|" + name;
            IntPtr f;
            if (shapeFonts.TryGetValue(key, out f)) return f;
            // A negative height asks for a character height of px pixels, matching how fontPx was
            // derived from points.
            f = CreateFontW(-px, 0, 0, 0, bold ? 700 : 400, italic ? 1u : 0u, 0, 0, 1 /* DEFAULT_CHARSET */, 0, 0, 5 /* CLEARTYPE_QUALITY */, 0, name);
            shapeFonts[key] = f;
            return f;
        }

        /// <summary>
        /// Padding scales from 10 px and 5 px at 96 DPI, for example 15 px and 7 px at 144 DPI.
        /// </summary>
        static int PadX(int dpi) { return dpi * 10 / 96; }
        static int PadY(int dpi) { return dpi * 5 / 96; }
        static bool IsMultiLine(string s) { return s != null && s.IndexOf('\n') >= 0; }

        /// <summary>
        /// The text's measured size plus the padding on each side.
        /// </summary>
        static void PillSize(string label, int dpi, out int w, out int h)
        {
            int tw, th;
            MeasureLabel(label, dpi, out tw, out th);
            w = tw + 2 * PadX(dpi);
            h = th + 2 * PadY(dpi);
        }

        static int PillCorner(int dpi)
        {
            // The one-line pill height serves as the corner diameter, which gives single-line
            // pills fully round ends.
            int w, h;
            PillSize("Ag", dpi, out w, out h);
            return h;
        }

        static void MeasureLabel(string label, int dpi, out int w, out int h)
        {
            // Measures on the screen DC with the default font for this DPI. DT_CALCRECT fills in a
            // zero rect without drawing. Multi-line text keeps its line breaks.
            IntPtr dc = GetDC(IntPtr.Zero);
            try
            {
                IntPtr old = SelectObject(dc, Font(dpi));
                RECT r = default(RECT);
                DrawTextW(dc, label, -1, ref r, DT_CALCRECT | DT_NOPREFIX | (IsMultiLine(label) ? 0 : DT_SINGLELINE));
                SelectObject(dc, old);
                w = r.right - r.left;
                h = r.bottom - r.top;
            }
            finally { ReleaseDC(IntPtr.Zero, dc); }
        }

        static IntPtr Font(int dpi)
        {
            if (dpi <= 0) dpi = 96;
            IntPtr f;
            if (fonts.TryGetValue(dpi, out f)) return f;
            // 9 pt at the given DPI in pixels, negative for character height: -12 at 96 and -18 at
            // 144. Weight 600 is semibold.
            f = CreateFontW(-(9 * dpi / 72), 0, 0, 0, 600, 0, 0, 0, 1 /* DEFAULT_CHARSET */, 0, 0, 5 /* CLEARTYPE_QUALITY */, 0, "Segoe UI");
            fonts[dpi] = f;
            return f;
        }

        static bool SameRect(RECT a, RECT b)
        {
            return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;
        }

        static void Reconcile(List<Desired> desired)
        {
            // The whole pass runs under physical awareness, so every SetWindowPos and region in it
            // is in physical pixels.
            IntPtr prev = PhysicalDpi();
            try { ReconcileCore(desired); }
            finally { RestoreDpi(prev); }
        }

        // Place badges: windows are reused by slot, layout is recomputed every tick
        // and applied only on change.
        static void ReconcileCore(List<Desired> desired)
        {
            // Adopts watchdog hides, offers the existing slots to BadgeSlots.Assign, then brings
            // each wanted badge's slot in line. It rebuilds windows, moves and reshapes the ring,
            // remeasures and reshapes the pill, and shows or hides each. Unwanted slots are
            // hidden, the stacks are restacked, and the watchdog snapshot is republished.
            arrivedThisPass.Clear();
            AdoptWatchdogHides();

            poolOwners.Clear(); poolFrames.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                // A slot is offered under its owner only if its frame is still ours and its owner
                // is live, or liveness is unknown. Otherwise it is offered with a zero owner and
                // frame.
                bool alive = OursAndAlive(pool[i].frame);
                bool live = !liveOwnersComplete || liveOwners.Contains(pool[i].owner);
                bool matched = alive && live;
                poolOwners.Add(matched ? pool[i].owner : IntPtr.Zero);
                poolFrames.Add(matched ? pool[i].ownerFrame : IntPtr.Zero);
            }
            wantOwners.Clear(); wantFrames.Clear();
            for (int i = 0; i < desired.Count; i++) { wantOwners.Add(desired[i].owner); wantFrames.Add(RootOf(desired[i].owner)); }
            BadgeSlots.Assign(poolOwners, poolFrames, wantOwners, wantFrames, slotOf, spareSlots);

            for (int i = 0; i < desired.Count; i++)
            {
                // The loop just below grows the pool when Assign names a slot past its end.
                Desired d = desired[i];
                while (slotOf[i] >= pool.Count) pool.Add(new BadgeWin());
                BadgeWin b = pool[slotOf[i]];
                // The windows are rebuilt when the slot belongs to another owner or frame, or when
                // its frame died.
                if (b.frame == IntPtr.Zero || b.owner != d.owner || b.ownerFrame != wantFrames[i] || !OursAndAlive(b.frame))
                {
                    DropWindows(b);
                    b.owner = d.owner;
                    b.ownerFrame = wantFrames[i];
                    b.frame = CreateBadgeWindow(d.owner, false);
                    b.pill = CreateBadgeWindow(d.owner, true);
                    // If either window cannot be made, both are dropped and this badge is skipped
                    // until the next tick.
                    if (b.frame == IntPtr.Zero || b.pill == IntPtr.Zero) { DropWindows(b); continue; }
                    arrivedThisPass.Add(d.owner);
                }
                int dpi = GetDpiForWindow(b.owner);
                if (dpi <= 0) dpi = 96;
                // Only plain badges have a ring. Fill badges and notes are the pill alone.
                bool frameMine = !d.fill && !d.pillOnly;
                ClipBound bound = ClipFor(b.owner);

                // ChromeClip decides whether the rect is shown as is, clipped to the owner's bound
                // or hidden.
                ClipVerdict frameVerdict = ChromeClip.Consider(Box(d.rect), bound.box, bound.known);
                bool clipped = frameVerdict == ClipVerdict.Clip;
                ScreenBox clip = clipped ? ChromeClip.InWindow(Box(d.rect), bound.box) : default(ScreenBox);
                bool frameShown = frameMine && frameVerdict != ClipVerdict.Hide;
                if (frameShown)
                {
                    if (!SameRect(b.frameRect, d.rect) || b.frameClipped != clipped || (clipped && !b.frameClip.Same(clip)))
                    {
                        int pw = d.rect.right - d.rect.left, ph = d.rect.bottom - d.rect.top;
                        // The ring is 3 px at 96 DPI, never under 2 px; 144 DPI gives 4.
                        int bw = Math.Max(2, dpi * 3 / 96);
                        SetWindowPos(b.frame, IntPtr.Zero, d.rect.left, d.rect.top, pw, ph,
                            SWP_NOACTIVATE | SWP_NOZORDER);
                        IntPtr frgn = CreateRectRgn(0, 0, pw, ph);
                        // The window rect minus an inset hole leaves the ring. The Max calls keep
                        // the hole from inverting: a 4 px wide badge with bw 3 gives a hole from 3
                        // to 3, which is empty, so the window is solid.
                        IntPtr hole = CreateRectRgn(bw, bw, Math.Max(bw, pw - bw), Math.Max(bw, ph - bw));
                        CombineRgn(frgn, frgn, hole, RGN_DIFF);
                        DeleteObject(hole);
                        SetWindowRgn(b.frame, Clipped(frgn, clipped, clip), true);
                        b.frameRect = d.rect;
                        b.frameClipped = clipped; b.frameClip = clip;
                    }
                }

                // Any change to the label, DPI, font, mode, colours, border or radius counts. All
                // are copied into the slot and both windows are repainted.
                bool textChanged = b.label != d.label || b.textDpi != dpi || b.fontName != d.fontName || b.fontPx != d.fontPx || b.fontBold != d.fontBold || b.fontItalic != d.fontItalic
                    || b.fill != d.fill || b.pillOnly != d.pillOnly || b.bgColor != d.bgColor || b.textColor != d.textColor
                    || b.ringColor != d.ringColor || b.borderPx != d.borderPx || b.borderColor != d.borderColor || b.radiusPx != d.radiusPx;
                if (textChanged)
                {
                    // Fill badges keep their old pillW and pillH, since their pill takes the shape
                    // rect.
                    if (!d.fill) PillSize(d.label, dpi, out b.pillW, out b.pillH);     // fill mode sizes to the rect instead
                    b.label = d.label;
                    b.textDpi = dpi;
                    b.fontName = d.fontName; b.fontPx = d.fontPx; b.fontBold = d.fontBold; b.fontItalic = d.fontItalic;
                    b.pillOnly = d.pillOnly;
                    b.bgColor = d.bgColor; b.textColor = d.textColor; b.ringColor = d.ringColor;
                    b.borderPx = d.borderPx; b.borderColor = d.borderColor; b.radiusPx = d.radiusPx;
                    InvalidateRect(b.pill, IntPtr.Zero, false);
                    InvalidateRect(b.frame, IntPtr.Zero, false);
                }
                RECT prect;
                // Fill badges use the whole rect; other pills sit at the rect's top-left at their
                // measured size.
                if (d.fill) prect = d.rect;
                else prect = new RECT { left = d.rect.left, top = d.rect.top,
                    right = d.rect.left + b.pillW, bottom = d.rect.top + b.pillH };
                ClipVerdict pillVerdict = ChromeClip.Consider(Box(prect), bound.box, bound.known);
                bool pillClipped = pillVerdict == ClipVerdict.Clip;
                ScreenBox pillClip = pillClipped ? ChromeClip.InWindow(Box(prect), bound.box) : default(ScreenBox);
                bool pillShown = pillVerdict != ClipVerdict.Hide;
                if (pillShown)
                {
                    // This comparison needs the slot's previous fill, which is why b.fill is only
                    // updated after this block.
                    if (!SameRect(b.pillRect, prect) || b.fill != d.fill || textChanged
                        || b.pillClipped != pillClipped || (pillClipped && !b.pillClip.Same(pillClip)))
                    {
                        int pw = prect.right - prect.left, ph = prect.bottom - prect.top;
                        SetWindowPos(b.pill, IntPtr.Zero, prect.left, prect.top, pw, ph,
                            SWP_NOACTIVATE | SWP_NOZORDER);
                        IntPtr prgn;
                        if (!d.fill)
                        {
                            // The corner is limited to the pill's height. A multi-line note, being
                            // taller than one line, gets a corner of one line's height and no
                            // fully round ends.
                            int corner = Math.Min(ph, PillCorner(dpi));
                            prgn = CreateRoundRectRgn(0, 0, pw + 1, ph + 1, corner, corner);
                        }
                        else if (d.radiusPx > 0) prgn = CreateRoundRectRgn(0, 0, pw + 1, ph + 1, 2 * d.radiusPx, 2 * d.radiusPx);
                        else prgn = IntPtr.Zero;   // square
                        SetWindowRgn(b.pill, Clipped(prgn, pillClipped, pillClip), true);
                        InvalidateRect(b.pill, IntPtr.Zero, false);
                        b.pillRect = prect;
                        b.pillClipped = pillClipped; b.pillClip = pillClip;
                    }
                }
                b.fill = d.fill;

                if (!pillShown)
                {
                    // IsWindowVisible is checked as well as the flag, so a hide by the watchdog or
                    // by the owner is noticed and the window shown again.
                    if (b.visible || IsWindowVisible(b.pill)) ShowWindow(b.pill, SW_HIDE);
                    b.visible = false;
                }
                else if (!b.visible || !IsWindowVisible(b.pill))
                {
                    ShowNoRaise(b.pill, b.owner);
                    b.visible = true;
                    if (!loggedFirstBadge) { loggedFirstBadge = true; Connect.Log("badges: first badge shown (" + b.label + ")"); }
                }

                // The first show goes through ShowNoRaise, which marks the owner for restacking.
                // After that ShowWindow runs every pass, showing or hiding the frame to match.
                if (frameShown && !b.frameVisible) ShowNoRaise(b.frame, b.owner);
                else ShowWindow(b.frame, frameShown ? SW_SHOWNOACTIVATE : SW_HIDE);
                b.frameVisible = frameShown;
            }
            // Slots not wanted this pass are hidden but kept for reuse.
            for (int s = 0; s < spareSlots.Count; s++) HideBadge(pool[spareSlots[s]]);
            ApplyZOrder(desired, slotOf);
            PublishWatchedFrames();
        }

        // Where an owner's stack hangs: just below the window above its root, unless the band says the top.
        static IntPtr AnchorFor(IntPtr owner)
        {
            // Our stack goes directly below the window just above the owner's root. BandAnchor may
            // choose the top of the band instead, judging from whether that window is topmost.
            IntPtr prev = GetWindow(RootOf(owner), GW_HWNDPREV);
            bool hasPrev = prev != IntPtr.Zero;
            bool prevTopmost = hasPrev && (GetWindowLongW(prev, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0;
            return LogAnchor(owner, BandAnchor.Consider(hasPrev, prevTopmost) == AnchorStep.UseThisWindow ? prev : IntPtr.Zero);
        }

        static IntPtr LogAnchor(IntPtr owner, IntPtr anchor)
        {
            // Logged only when the line changes, so a steady anchor is logged once.
            string line = "badges: stack for " + owner + " hangs from "
                + (anchor == IntPtr.Zero ? "the top of the band" : anchor + " [" + ClassOf(anchor) + "]");
            if (line != lastAnchorLine)
            {
                lastAnchorLine = line;
                Connect.Log(line);
            }
            return anchor;
        }

        // Z-order, only when the stacks changed.
        static void ApplyZOrder(List<Desired> desired, List<int> slotOf)
        {
            // Builds one stack per owner, in the order owners first appear in desired. The run is
            // skipped when the flattened order equals the one last applied.
            var stacks = new List<List<IntPtr>>();
            var stackOwners = new List<IntPtr>();
            var applied = new List<IntPtr>();
            var owners = new List<IntPtr>();
            foreach (Desired d in desired)
                if (d.owner != IntPtr.Zero && !owners.Contains(d.owner)) owners.Add(d.owner);
            foreach (IntPtr owner in owners)
            {
                var members = new List<IntPtr>();
                CollectStack(desired, slotOf, owner, members);
                if (members.Count > 0)
                {
                    stacks.Add(members);
                    stackOwners.Add(owner);
                }
                applied.AddRange(members);
            }
            if (applied.Count == zApplied.Count)
            {
                bool same = true;
                for (int i = 0; i < applied.Count; i++) if (applied[i] != zApplied[i]) { same = false; break; }
                if (same) return;
            }
            for (int s = 0; s < stacks.Count; s++)
            {
                List<IntPtr> st = stacks[s];
                // Each SetWindowPos puts the window just below the one named. Members are sorted
                // by rising shape Z, so for shapes at z 1 and 3 the windows are f1, p1, f3, p3. p3
                // goes under the anchor, f3 under p3, then p1 and f1, leaving the frontmost
                // shape's pill on top. The top member is re-anchored only for owners with windows
                // created or shown this pass; the rest chain under wherever it stands.
                if (arrivedThisPass.Contains(stackOwners[s]))
                    SetWindowPos(st[st.Count - 1], AnchorFor(stackOwners[s]), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                for (int p = st.Count - 2; p >= 0; p--)
                    SetWindowPos(st[p], st[p + 1], 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }
            zApplied.Clear();
            zApplied.AddRange(applied);
        }

        // Every visible badge window of one owner, ordered by shape Z-order.
        static void CollectStack(List<Desired> desired, List<int> slotOf, IntPtr owner, List<IntPtr> into)
        {
            // Only slots whose pill is flagged visible are stacked. Ties in Z keep their desired
            // order, and each ring comes before its pill, so the pill lands above it.
            var own = new List<int>();
            for (int i = 0; i < desired.Count && i < slotOf.Count; i++)
                if (desired[i].owner == owner && slotOf[i] < pool.Count && pool[slotOf[i]].visible) own.Add(i);
            own.Sort((a, c) => { int z = desired[a].z.CompareTo(desired[c].z); return z != 0 ? z : a.CompareTo(c); });
            foreach (int i in own)
            {
                BadgeWin b = pool[slotOf[i]];
                if (!desired[i].fill && !desired[i].pillOnly && b.frame != IntPtr.Zero) into.Add(b.frame);
                if (b.pill != IntPtr.Zero) into.Add(b.pill);
            }
        }

        // One badge window. WS_EX_TOOLWINDOW keeps it out of Alt-Tab and the
        // taskbar; WS_EX_NOACTIVATE keeps it from stealing focus.
        static IntPtr CreateBadgeWindow(IntPtr owner, bool pill)
        {
            // Created as an owned popup of the document window, so Windows keeps it above its
            // owner and destroys it along with the owner. It is registered in pillByHwnd so
            // WndProc knows how to paint it.
            IntPtr h = CreateWindowExW(WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, BADGE_CLASS, "",
                WS_POPUP, 0, 0, 0, 0, owner, IntPtr.Zero, GetModuleHandleW(null), IntPtr.Zero);
            if (h == IntPtr.Zero) Connect.LogError("badges: window create failed err=" + Marshal.GetLastWin32Error());
            else pillByHwnd[h] = pill;
            return h;
        }

        static SlideArea SlideAreaOf(IntPtr owner)
        {
            // Records the class and visibility of up to 64 children of the owner's root, and lets
            // FrameLayout.Judge classify the frame. Unreadable and presenter-window results are
            // logged once each.
            IntPtr root = RootOf(owner);
            LogFrameShapeOnce(owner, root);
            frameChildClasses.Clear();
            frameChildVisible.Clear();
            IntPtr c = GetWindow(root, GW_CHILD);
            for (int g = 0; c != IntPtr.Zero && g < CHILD_WALK_LIMIT; c = GetWindow(c, GW_HWNDNEXT), g++)
            {
                frameChildClasses.Add(ClassOf(c));
                frameChildVisible.Add(IsWindowVisible(c));
            }
            SlideArea area = FrameLayout.Judge(ClassOf(root), frameChildClasses, frameChildVisible);
            if (area == SlideArea.Unreadable) LogUnreadableFrameOnce(root);
            if (area == SlideArea.NotAnEditor) LogPresenterWindowOnce(root);
            return area;
        }

        static void LogPresenterWindowOnce(IntPtr frame)
        {
            if (loggedPresenterWindow) return;
            loggedPresenterWindow = true;
            Connect.LogInfo("badges: a document window is rooted in the presenter window (PodiumParent " + frame + ") - nothing of ours is drawn on it");
        }

        static void LogUnreadableFrameOnce(IntPtr frame)
        {
            if (loggedUnreadableFrame) return;
            loggedUnreadableFrame = true;
            Connect.LogWarn("badges: no MDIClient among the children of frame " + frame
                + " [" + ClassOf(frame) + "] - a layout we cannot read, so the indicators keep drawing rather than all disappearing");
        }

        static void LogFrameShapeOnce(IntPtr owner, IntPtr frame)
        {
            // One description per owner, up to 16 owners at a time. ReapPills removes dead owners,
            // which makes room for new ones.
            if (loggedFrameShape.Count >= LOGGED_SHAPES_MAX || !loggedFrameShape.Add(owner)) return;
            var classes = new List<string>();
            IntPtr c = GetWindow(frame, GW_CHILD);
            for (int g = 0; c != IntPtr.Zero && g < CHILD_WALK_LIMIT; c = GetWindow(c, GW_HWNDNEXT), g++)
                if (IsWindowVisible(c)) classes.Add(ClassOf(c));
            Connect.Log("badges: owner " + owner + " [" + ClassOf(owner) + "], root " + frame + " [" + ClassOf(frame)
                + "], visible children: " + string.Join(", ", classes.ToArray()));
        }

        static string ClassOf(IntPtr hwnd)
        {
            // A 64-character buffer; a failed read yields the empty string.
            var sb = new StringBuilder(64);
            return GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        static IntPtr RootOf(IntPtr hwnd)
        {
            // Falls back to the window itself when it has no root ancestor.
            IntPtr root = GetAncestor(hwnd, GA_ROOT);
            return root != IntPtr.Zero ? root : hwnd;
        }

        static bool OursAndAlive(IntPtr hwnd)
        {
            // The class check makes a handle value that now names some other window fail the test,
            // so the guarded destroy and hide calls leave that window alone.
            return hwnd != IntPtr.Zero && IsWindow(hwnd) && ClassOf(hwnd) == BADGE_CLASS;
        }

        // Shows without changing Z-order; the owner's stack is re-applied this pass.
        static void ShowNoRaise(IntPtr hwnd, IntPtr owner)
        {
            // Shows the window without moving, resizing or restacking it, and marks the owner so
            // ApplyZOrder re-anchors its stack this pass.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_SHOWWINDOW | SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOMOVE | SWP_NOSIZE);
            if (owner != IntPtr.Zero && !arrivedThisPass.Contains(owner)) arrivedThisPass.Add(owner);
        }

        static void DropWindows(BadgeWin b)
        {
            // Both windows are destroyed only if still ours. The slot's state returns to empty, so
            // the next use compares as changed throughout.
            if (OursAndAlive(b.frame)) DestroyWindow(b.frame);
            pillByHwnd.Remove(b.frame);
            if (OursAndAlive(b.pill)) DestroyWindow(b.pill);
            pillByHwnd.Remove(b.pill);
            b.frame = b.pill = b.owner = b.ownerFrame = IntPtr.Zero;
            b.frameRect = default(RECT);
            b.pillRect = default(RECT);
            b.label = null;
            b.visible = false;
            b.frameVisible = false;
            b.frameClipped = false;
            b.pillClipped = false;
            b.frameClip = default(ScreenBox);
            b.pillClip = default(ScreenBox);
        }

        static void HideBadge(BadgeWin b)
        {
            // Slots already flagged hidden are skipped. Otherwise hiding changes the stacks, so
            // zApplied is cleared to force a restack.
            if (!b.visible && !b.frameVisible) return;
            if (OursAndAlive(b.frame)) ShowWindow(b.frame, SW_HIDE);
            if (OursAndAlive(b.pill)) ShowWindow(b.pill, SW_HIDE);
            b.visible = false;
            b.frameVisible = false;
            zApplied.Clear();
        }

        static void HideAll()
        {
            foreach (BadgeWin b in pool) HideBadge(b);
            pills.HideAll();
        }

        // The update pill's window operations, on our windows and in physical pixels.
        private sealed class PillOps : IPillOps
        {
            /// <summary>
            /// The window operations PillWindows needs, routed through the helpers here. Geometry
            /// calls switch to physical awareness, so the pill is placed and measured in the same
            /// units as the badges.
            /// </summary>
            public int OwnerDpi(IntPtr owner) { return GetDpiForWindow(owner); }

            public void Measure(string text, int dpi, out int w, out int h) { UpdatePillSize(text, dpi, out w, out h); }

            public IntPtr Create(IntPtr owner)
            {
                IntPtr prev = PhysicalDpi();
                try { return CreateBadgeWindow(owner, true); }
                finally { RestoreDpi(prev); }
            }

            public void Destroy(IntPtr hwnd)
            {
                if (OursAndAlive(hwnd)) DestroyWindow(hwnd);
                pillByHwnd.Remove(hwnd);
                pillLinkZone.Remove(hwnd);
                pillCloseZone.Remove(hwnd);
                pillText.Remove(hwnd);
                pillDpi.Remove(hwnd);
            }

            public bool PillAlive(IntPtr pill) { return OursAndAlive(pill); }

            public bool PillVisible(IntPtr pill) { return OursAndAlive(pill) && IsWindowVisible(pill); }

            public bool OwnerAlive(IntPtr owner) { return IsWindow(owner); }

            public void Hide(IntPtr hwnd)
            {
                if (OursAndAlive(hwnd)) ShowWindow(hwnd, SW_HIDE);
            }

            public void Layout(IntPtr hwnd, string text, int dpi, int w, int h) { LayoutUpdatePill(hwnd, text, dpi, w, h); }

            public void Anchor(IntPtr pill, IntPtr owner)
            {
                if (!OursAndAlive(pill)) return;
                IntPtr after = AnchorFor(owner);
                // A pill is never placed relative to itself.
                if (after == pill) return;
                SetWindowPos(pill, after, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            }

            public void Move(IntPtr hwnd, int x, int y, int w, int h)
            {
                IntPtr prev = PhysicalDpi();
                try { SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, SWP_SHOWWINDOW | SWP_NOACTIVATE | SWP_NOZORDER); }
                finally { RestoreDpi(prev); }
            }

            public void Region(IntPtr hwnd, int w, int h, int dpi, bool clipped, ScreenBox clip)
            {
                IntPtr prev = PhysicalDpi();
                try
                {
                    // The same rounded outline the update pill paints, with the one-line pill
                    // height as the corner diameter, then clipped if asked.
                    IntPtr rgn = CreateRoundRectRgn(0, 0, w + 1, h + 1, PillCorner(dpi), PillCorner(dpi));
                    SetWindowRgn(hwnd, Clipped(rgn, clipped, clip), true);
                }
                finally { RestoreDpi(prev); }
            }

            public bool ClipBound(IntPtr owner, out ScreenBox bound)
            {
                Badges.ClipBound e = ClipFor(owner);
                bound = e.box;
                return e.known;
            }

            public void Invalidate(IntPtr hwnd) { InvalidateRect(hwnd, IntPtr.Zero, false); }

            public bool ClientSize(IntPtr hwnd, out int w, out int h)
            {
                RECT r;
                bool ok;
                IntPtr prev = PhysicalDpi();
                try { ok = GetClientRect(hwnd, out r); }
                finally { RestoreDpi(prev); }
                w = ok ? r.right : 0;
                h = ok ? r.bottom : 0;
                return ok;
            }

            public int WindowDpi(IntPtr hwnd)
            {
                IntPtr prev = PhysicalDpi();
                try { return GetDpiForWindow(hwnd); }
                finally { RestoreDpi(prev); }
            }
        }

        // A document window's deck, identified by its presentation's COM identity.
        private sealed class DeckProbe : IDeckProbe
        {
            /// <summary>
            /// Identifies a window's deck by the IUnknown pointer of its presentation. COM keeps
            /// that pointer the same for the object's whole lifetime, so it serves as an identity.
            /// The reference taken is released at once; the value is only compared. It is read once
            /// per probe, and 0 means unknown.
            /// </summary>
            private readonly PP.DocumentWindow wn;
            private long deckId;
            private bool deckIdKnown;

            internal DeckProbe(PP.DocumentWindow wn) { this.wn = wn; }

            public long DeckId
            {
                get
                {
                    if (deckIdKnown) return deckId;
                    deckIdKnown = true;
                    try
                    {
                        IntPtr unk = Marshal.GetIUnknownForObject(wn.Presentation);
                        Marshal.Release(unk);
                        deckId = unk.ToInt64();
                    }
                    catch { deckId = 0; }
                    return deckId;
                }
            }

            public int SlideCount
            {
                get
                {
                    try { return wn.Presentation.Slides.Count; }
                    catch { return -1; }
                }
            }

            public DeckWalk Walk()
            {
                // Stops at the first marker on any slide. An error after a marker was found still
                // answers Yes. An error before one, or a deck with no slides, answers NoAnswer
                // rather than No.
                bool found = false;
                bool anySlide = false;
                try
                {
                    foreach (PP.Slide sl in wn.Presentation.Slides)
                    {
                        anySlide = true;
                        foreach (PP.Shape s in sl.Shapes)
                        {
                            if (string.Equals(s.Name, "ZalvaTix", StringComparison.OrdinalIgnoreCase)) { found = true; break; }
                        }
                        if (found) break;
                    }
                }
                catch { return found ? DeckWalk.Yes : DeckWalk.NoAnswer; }
                if (!found && !anySlide) return DeckWalk.NoAnswer;
                if (!found) return DeckWalk.No;
                return DeckWalk.Yes;
            }
        }

        // Slide-to-screen mapping from PointsToScreenPixels on a 1000-point sample.
        private sealed class CalibProbe : ICalibProbe
        {
            /// <summary>
            /// Maps slide points to screen pixels from two samples 1000 points apart. For example,
            /// x0 250 and x1 1250 give ax 250 and sx 1.0 px per point. The wide span keeps the
            /// scale precise despite the integer pixel results.
            /// </summary>
            private readonly PP.DocumentWindow wn;
            private readonly IntPtr owner;

            internal CalibProbe(PP.DocumentWindow wn, IntPtr owner)
            {
                this.wn = wn;
                this.owner = owner;
            }

            public int MonitorDpi() { return Badges.MonitorDpi(owner); }

            public bool TakeMap(out double ax, out double sx, out double ay, out double sy)
            {
                ax = sx = ay = sy = 0;
                try
                {
                    int x0 = wn.PointsToScreenPixelsX(0f);
                    int x1 = wn.PointsToScreenPixelsX(1000f);
                    int y0 = wn.PointsToScreenPixelsY(0f);
                    int y1 = wn.PointsToScreenPixelsY(1000f);
                    ax = x0;
                    sx = (x1 - x0) / 1000.0;
                    ay = y0;
                    sy = (y1 - y0) / 1000.0;
                    return true;
                }
                catch { return false; }
            }

            public int ActivePane()
            {
                try { return (int)wn.ActivePane.ViewType; }
                catch { return 0; }
            }

            public int SlideIdNow()
            {
                try
                {
                    PP.Slide s = wn.View.Slide as PP.Slide;
                    return s == null ? 0 : s.SlideID;
                }
                catch { return 0; }
            }

            public void ActivateSlidePane()
            {
                // Activates the second pane, which calibs can ask for when the active pane does
                // not give a usable mapping.
                try { wn.Panes[2].Activate(); } catch { }
            }

            public void RestorePane(int viewType)
            {
                // View types 0 and 1 are left alone. Otherwise the first pane with the given view
                // type is activated again.
                if (viewType == 0 || viewType == 1) return;
                try
                {
                    foreach (PP.Pane p in wn.Panes)
                    {
                        if ((int)p.ViewType == viewType) { p.Activate(); return; }
                    }
                }
                catch { }
            }
        }
    }
}
