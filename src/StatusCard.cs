using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalvaTix
{
    /// A Win32 task dialog raised from ManageUi.Status(), so the card is
    /// modal to the window that asked for it and that window is the one
    /// that comes back.
    internal static class StatusCard
    {
        /// <summary>
        /// Window class used to find this process's PowerPoint frames.
        /// </summary>
        private const string FRAME_CLASS = "PPTFrameClass";
        // ---------------------------------------------------------- Win32

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpAssemblyDirectory;
            public IntPtr lpResourceName;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpApplicationName;
            public IntPtr hModule;
        }

        private const uint ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x8;

        // The callback outlives the call that made it, and a GC in those
        // milliseconds would collect it and crash — so it stays alive for
        // exactly the dialog's lifetime.
        private static TaskDialogCallbackFn callbackRef;

        private const uint TDF_ALLOW_DIALOG_CANCELLATION = 0x8;
        private const uint TDF_ENABLE_HYPERLINKS         = 0x1;
        private const uint TDF_USE_HICON_MAIN            = 0x2;
        private const uint TDF_USE_COMMAND_LINKS         = 0x10;
        private const uint TDF_EXPAND_FOOTER_AREA        = 0x40;
        private const uint TDF_SHOW_PROGRESS_BAR         = 0x200;
        private const uint TDF_SHOW_MARQUEE_PROGRESS_BAR = 0x400;
        private const uint TDF_CALLBACK_TIMER            = 0x800;
        private const uint TDF_SIZE_TO_CONTENT           = 0x1000000;
        private const uint TDCBF_CLOSE_BUTTON            = 0x20;

        private const uint WM_USER = 0x400;
        private const uint TDM_NAVIGATE_PAGE           = WM_USER + 101;
        private const uint TDM_SET_PROGRESS_BAR_MARQUEE = WM_USER + 107;
        private const uint TDM_SET_PROGRESS_BAR_POS    = WM_USER + 106;
        private const uint TDM_UPDATE_ELEMENT_TEXT     = WM_USER + 114;

        private const uint TDN_CREATED           = 0;
        private const uint TDN_NAVIGATED         = 1;
        private const uint TDN_BUTTON_CLICKED    = 2;
        private const uint TDN_HYPERLINK_CLICKED = 3;
        private const uint TDN_TIMER             = 4;
        private const uint TDN_DESTROYED         = 5;

        private const int TDE_CONTENT          = 0;
        private const int TDE_MAIN_INSTRUCTION = 3;

        internal const int ID_MANAGE       = 100;
        internal const int ID_CHECK        = 101;
        internal const int ID_DOWNLOAD     = 102;
        internal const int ID_CANCEL_DL    = 103;
        internal const int ID_RETRY        = 104;
        internal const int ID_DISMISS      = 105;
        internal const int ID_ABANDON      = 107;

        private const int IDCLOSE = 8;
        private const int IDYES   = 6;

        private const uint MB_YESNO       = 0x4;
        private const uint MB_ICONWARNING = 0x30;
        private const uint MB_ICONINFORMATION = 0x40;

        private static readonly IntPtr TD_WARNING_ICON = new IntPtr(0xFFFF);

        // COM's established S_OK/S_FALSE are 0/1.
        internal const int S_OK = 0;
        internal const int S_FALSE = 1;

        private const string WARN_MARK = "⚠\uFE0F";

        /// Beyond this many delta packages the download is counted at the
        /// full package's size.
        internal const int MaxDeltasBeforeFallback = 10;

        /// <summary>
        /// Pack = 1 matches the packed layout that comctl32 declares for task dialog structures.
        /// cbSize depends on this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct TASKDIALOGCONFIG
        {
            public uint cbSize;
            public IntPtr hwndParent;
            public IntPtr hInstance;
            public uint dwFlags;
            public uint dwCommonButtons;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszWindowTitle;
            public IntPtr mainIcon;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszMainInstruction;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszContent;
            public uint cButtons;
            public IntPtr pButtons;
            public int nDefaultButton;
            public uint cRadioButtons;
            public IntPtr pRadioButtons;
            public int nDefaultRadioButton;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszVerificationText;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszExpandedInformation;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszExpandedControlText;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszCollapsedControlText;
            public IntPtr footerIcon;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszFooter;
            public IntPtr pfCallback;
            public IntPtr lpCallbackData;
            public uint cxWidth;
        }

        // TASKDIALOG_BUTTON is packed: the id, then the label's pointer.
        private static readonly int ButtonStride = 4 + IntPtr.Size;

        private delegate int TaskDialogCallbackFn(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr refData);
        /// <summary>
        /// Called through a pointer because TaskDialogIndirect is looked up at run time and may
        /// need an activation context first.
        /// </summary>
        private delegate int TaskDialogIndirectFn(ref TASKDIALOGCONFIG cfg, out int button, out int radio, IntPtr verification);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr GetModuleHandleW(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, [MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateActCtxW(ref ACTCTX ctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr cookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeactivateActCtx(uint flags, IntPtr cookie);

        [DllImport("kernel32.dll")]
        private static extern void ReleaseActCtx(IntPtr hActCtx);

        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool EnableWindow(IntPtr hwnd, bool enable);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr param);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(IntPtr hwnd, StringBuilder cls, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessageW(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessageCfg(IntPtr hwnd, uint msg, IntPtr wParam, ref TASKDIALOGCONFIG cfg);

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr param);

        private static string ClassOf(IntPtr hwnd)
        {
            var sb = new StringBuilder(64);
            // A class name longer than the buffer is cut off, and a failed call gives "", which
            // never matches FRAME_CLASS.
            return GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }

        /// Every running instance, not the open file: a dialog swallows
        /// keystrokes from any window that can take focus.
        private static List<IntPtr> DisableOtherFrames(IntPtr owner)
        {
            var disabled = new List<IntPtr>();
            try
            {
                var all = new List<IntPtr>();
                var enabled = new List<bool>();
                uint self = (uint)Process.GetCurrentProcess().Id;
                // The callback only has to live for this call, because EnumWindows returns after
                // enumerating.
                EnumWindows((h, param) =>
                {
                    uint pid;
                    GetWindowThreadProcessId(h, out pid);
                    if (pid == self && ClassOf(h) == FRAME_CLASS)
                    {
                        all.Add(h);
                        enabled.Add(IsWindowEnabled(h));
                    }
                    return true;
                }, IntPtr.Zero);
                // CardModality.Choose picks which of the frames get disabled. Only the ones it
                // puts in the list are disabled, and only those are re-enabled later.
                CardModality.Choose(all, enabled, owner, disabled);
                foreach (var f in disabled) EnableWindow(f, false);
                if (disabled.Count > 0) Log("card: " + disabled.Count + " other PowerPoint frame(s) disabled while it is open");
            }
            catch (Exception ex) { Log("card: could not make the card application-modal: " + ex.Message); }
            return disabled;
        }

        private static void RestoreFrames(List<IntPtr> frames)
        {
            if (frames == null) return;
            foreach (var f in frames)
            {
                // A frame that was closed while the card was open is skipped rather than touched.
                try { if (IsWindow(f)) EnableWindow(f, true); }
                catch (Exception ex) { Log("card: could not re-enable frame " + f + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// With no version it falls back to "the update", e.g. "Downloading the update...".
        /// </summary>
        private static string Busy(string verb, string version) =>
            string.IsNullOrEmpty(version) ? verb + " the update..." : verb + " " + version + "...";

        internal static string Headline(CardView h)
        {
            switch (h.State)
            {
                case CardState.Checking: return "Checking for updates...";
                case CardState.Available: return "Update available: " + h.OfferedVersion;
                case CardState.Waiting: return Busy("Waiting to download", h.OfferedVersion);
                case CardState.Downloading: return Busy("Downloading", h.OfferedVersion);
                case CardState.Preparing: return Busy("Preparing", h.OfferedVersion);
                // The staged version wins over the offered one when both exist.
                case CardState.Downloaded: return (h.StagedVersion ?? h.OfferedVersion) + " is ready to install";
                case CardState.Failed: return h.FailureWasCheck ? "Could not check for updates" : "Could not download the update";
                default: return "ZalvaTix is up to date" + (h.CheckedAtLocal != null ? ", last checked " + h.CheckedAtLocal : "") + ".";
            }
        }

        /// Why this copy exists, once: in the diagnostics and the dialog.
        internal static string Identity(CardView h) =>
            "ZalvaTix PowerPoint Add-in " + h.RunningVersion
            + (h.InstalledAtLocal != null ? ", installed " + h.InstalledAtLocal : "") + ".";

        internal static string Content(CardView h)
        {
            // Moving words have to stop on a frozen screen: the same
            // countdown warning would be right one second and stale the
            // next.
            string warn = Card.TextTicks(h.State) ? h.StaleConfigFooter : WithLink(h.StaleConfigFooter);
            // The notice leads: it is the one sentence a user displaced by
            // a mode flip is reading this for.
            string notice = h.Notice;
            // With no notice and no warning, the content is the explanation alone.
            return (notice != null ? notice + "\n\n" : "") + Explanation(h)
                + (warn != null ? "\n\n" + WARN_MARK + "  " + warn : "");
        }

        /// Empty: the warning has a place of its own.
        internal static string Footer(CardView h) =>
            null;

        /// Turns the advice to copy from the shipped settings file into a
        /// link that opens the settings folder. Returns null for null.
        private static string WithLink(string warn) =>
            warn?.Replace("Copy what you want from zalvatix.conf-dist beside it",
                          "<a href=\"settings\">Open the settings folder</a> and copy what you want from zalvatix.conf-dist");

        internal static string Explanation(CardView h)
        {
            switch (h.State)
            {
                case CardState.Waiting:
                    return "The download you canceled is still stopping. Nothing has been downloaded yet.";
                case CardState.Downloading:
                    // The size this transfer is actually completing, which is the
                    // small one only while it still is: after a degraded retry it
                    // is the full package.
                    return h.Percent + "% of " + Mb(h.DownloadingFullPackage ? h.FullBytes : WillCost(h.OfferedBytes, h.FullBytes, h.OfferedDeltaCount))
                        + "." + (h.DownloadingFullPackage ? " The small update could not be used, so this is the full one." : "")
                        + " You can close this window; the download carries on.";
                case CardState.Preparing:
                    return "The download is finished. Getting it ready takes a few seconds, and nothing is installed yet.";
                case CardState.Downloaded:
                    return "It installs automatically the next time you close PowerPoint. There is nothing else to do.";
                case CardState.Failed:
                    return h.Failure ?? "Unknown error.";
                default:
                    return Identity(h);
            }
        }

        /// Whether the card should ask for attention: a new version is
        /// offered or the configuration is stale. Pure so a test can pin it.
        internal static bool WantsAttention(string offeredVersion, bool configStale) =>
            (!string.IsNullOrEmpty(offeredVersion)) | configStale;

        /// The states whose headline needs a version to make sense.
        internal static bool CannotBeDrawnWithoutAVersion(CardState s, string staged) =>
            s == CardState.Available || (s == CardState.Downloaded && string.IsNullOrEmpty(staged));

        internal static int[] ButtonsFor(CardState s)
        {
            switch (s)
            {
                case CardState.Checking:
                    // No buttons means no command links, and the Close button becomes the default.
                    return new int[] { };
                case CardState.Available:
                    return new[] { ID_DOWNLOAD, ID_MANAGE };
                case CardState.Waiting:
                    return new[] { ID_CANCEL_DL };
                case CardState.Downloading:
                    return new[] { ID_CANCEL_DL };
                case CardState.Preparing:
                    // Not Cancel: once Velopack owns the transfer, cancelling
                    // cannot work, and offering a button that does nothing is
                    // an invitation to press it. This one is honest about
                    // what stopping will cost.
                    return new[] { ID_ABANDON };
                case CardState.Downloaded:
                    return new[] { ID_MANAGE };
                case CardState.Failed:
                    return new[] { ID_RETRY, ID_DISMISS };
                default:
                    return new[] { ID_CHECK, ID_MANAGE };
            }
        }

        /// What the download costs: the offered size while the deltas stay
        /// within the fallback limit, the full package beyond it.
        internal static long WillCost(long offered, long full, int deltaCount) =>
            deltaCount <= MaxDeltasBeforeFallback ? offered : full;

        /// <summary>
        /// False also when the offered package is not smaller than the full one, so the label then
        /// names a single size.
        /// </summary>
        internal static bool PromisesSomethingSmaller(long offered, long full, int deltaCount) =>
            deltaCount <= MaxDeltasBeforeFallback && offered < full;

        internal static string Label(int id, CardView h)
        {
            // The elaboration rides the same line, under a newline: a task
            // dialog carries one string per button and command links render
            // a second line in the system font at its own weight. "OK" and
            // "Dismiss" were too terse to carry, so a label may say more.
            switch (id)
            {
                case ID_CHECK: return "Check now\nAsk ZalvaTix whether a newer version is available.";
                case ID_DOWNLOAD:
                    // "Install" is a promise about the end of the chain, not
                    // about when it runs: Velopack writes the files at the
                    // next exit on its own side.
                    if (h.OfferAlreadyDownloaded)
                        return "Install " + h.OfferedVersion + "\nIt is already downloaded, so this costs nothing. Installs when you next close PowerPoint.";
                    // When the small update will not do, the cost is the
                    // full package. Not unconditionally: a feed without its
                    // deltas has nothing to degrade to, and promising a
                    // second download that cannot happen would be false.
                    if (!PromisesSomethingSmaller(h.OfferedBytes, h.FullBytes, h.OfferedDeltaCount))
                        return "Download and install\n" + Mb(WillCost(h.OfferedBytes, h.FullBytes, h.OfferedDeltaCount)) + ". Installs when you next close PowerPoint.";
                    // So a user on a slow line knows what they are committing
                    // to, once, before clicking.
                    return "Download and install\n" + Mb(h.OfferedBytes)
                        + " in the usual case, up to " + Mb(h.FullBytes) + " if the small update cannot be used. Installs when you next close PowerPoint.";
                case ID_CANCEL_DL:
                    return h.State == CardState.Waiting
                        ? "Don't download it\nNothing will be downloaded. You can start it again later."
                        : "Cancel the download\nNothing is installed. You can start it again later.";
                case ID_ABANDON:
                    // Honest about the cost, where Cancel was not: the
                    // download has already happened.
                    return "Don't install this\nNothing will be installed, and starting it again later is instant.";
                case ID_RETRY:
                    return h.FailureWasCheck ? "Try again\nAsk ZalvaTix once more." : "Try again\nStart the download from the beginning.";
                case ID_DISMISS: return "OK\nBack to the update status.";
                default: return "Manage the installation\nRepair or remove the ZalvaTix add-in.";
            }
        }

        internal static string Mb(long bytes)
        {
            // Zero or a negative size, which the feed may leave unset, is shown as "size unknown"
            // rather than "0 KB".
            if (bytes <= 0) return "size unknown";
            CultureInfo c = CultureInfo.InvariantCulture;
            // For example, 300 bytes shows as "1 KB", 1536 bytes as "1 KB", and 5242880 bytes as
            // "5.0 MB". The invariant culture always writes the decimal point as '.'.
            if (bytes < 1024L * 1024) return Math.Max(1L, bytes / 1024).ToString(c) + " KB";
            return (bytes / (1024.0 * 1024)).ToString("0.0", c) + " MB";
        }

        internal static Action<string> Logger;

        // --------------------------------------------------------- dialog

        private static string cardTitle;
        /// <summary>
        /// These hold what the open card last drew. Sync compares fresh values against them to
        /// decide between a full navigation and small in-place updates.
        /// </summary>
        internal static CardState shown;
        internal static int shownPercent;
        internal static string shownText;
        internal static string shownHead;
        internal static string shownButtons;
        internal static bool manageWanted;
        /// The test seam for what the open card did: each navigation,
        /// progress step and text update, with its argument.
        internal static Action<string, string> Ops = null;
        private static volatile bool isOpen;
        /// <summary>
        /// Zero until TDN_CREATED hands over the window, and zero again once Show is left.
        /// </summary>
        private static nint openHwnd;

        /// Only the add-in knows what is worth doing about a card, so the
        /// dialog asks it and answers with what happened.
        internal static ICardHost host;

        /// Returns true when the caller should open the Setup manager.
        /// onOpening runs on the caller's thread once the reentry guard has
        /// let the card through, before the dialog starts.
        public static bool Show(string title, ICardHost cardHost, Action onOpening = null)
        {
            if (isOpen)
            {
                // A second open would build a second dialog and derive its
                // modality from a viewer window the first one has taken away,
                // leaving neither cancellable while frames stay disabled.
                // Raising the one that is there is the answer: the state has
                // been polled since it opened.
                var open = openHwnd;
                if (open != IntPtr.Zero) SetForegroundWindow(open);
                Log("status card already open; raised it instead of opening a second one");
                return false;
            }

            IntPtr cookie = IntPtr.Zero;
            bool activated = false;
            // -1 is the value CreateActCtxW returns on failure, so it also stands for "no context
            // created".
            IntPtr actctx = new IntPtr(-1);

            IntPtr buttons = IntPtr.Zero;
            int buttonCount = 0;

            try
            {
                // Set inside the guard, before the dialog opens, so every way
                // out clears it again.
                isOpen = true;
                if (onOpening != null) onOpening();
                host = cardHost;
                cardTitle = title;
                manageWanted = false;
                try
                {
                    IntPtr taskDialogProc = GetProcAddress(GetModuleHandleW("comctl32.dll"), "TaskDialogIndirect");
                    if (taskDialogProc == IntPtr.Zero)
                    {
                        // Without version 6 of the common controls there is no
                        // TaskDialogIndirect, so that version is activated for
                        // the call from shell32's manifest.
                        var ctx = new ACTCTX { cbSize = Marshal.SizeOf<ACTCTX>(), dwFlags = ACTCTX_FLAG_RESOURCE_NAME_VALID, lpSource = System.IO.Path.Combine(Environment.SystemDirectory, "shell32.dll"), lpResourceName = new IntPtr(124) };
                        actctx = CreateActCtxW(ref ctx);
                        activated = actctx != new IntPtr(-1) && ActivateActCtx(actctx, out cookie);
                        // comctl32 is loaded again while the context is active, so the version
                        // named by the manifest is the one that resolves.
                        if (activated) taskDialogProc = GetProcAddress(LoadLibraryW("comctl32.dll"), "TaskDialogIndirect");
                    }

                    if (taskDialogProc != IntPtr.Zero)
                    {
                        var view = CardView.Of(host);
                        shown = view.State;
                        // -1 never equals a real percentage, so the first Sync always sets the
                        // bar's position.
                        shownPercent = -1;
                        shownText = Content(view);
                        shownHead = Headline(view);
                        shownButtons = ButtonText(view);
                        // The static field holds the delegate while native code holds its pointer.
                        // It is assigned before BuildConfig, which reads it.
                        callbackRef = Callback;
                        var cfg = BuildConfig(view, shownText, shownHead, out buttons, out buttonCount);
                        cfg.pfCallback = Marshal.GetFunctionPointerForDelegate(callbackRef);

                        var td = Marshal.GetDelegateForFunctionPointer<TaskDialogIndirectFn>(taskDialogProc);
                        // Modal to the viewer this came from, not merely born over it: an
                        // SDI window still lets you click back onto the original. The
                        // frames are re-enabled on every way out, including an exception
                        // — a disabled window with nothing to re-enable it is a dead
                        // PowerPoint.
                        var parked = DisableOtherFrames(cfg.hwndParent);
                        int hr, pressed, radio;
                        try
                        {
                            // Blocks until the dialog closes. Every callback runs on this thread
                            // meanwhile.
                            hr = td.Invoke(ref cfg, out pressed, out radio, IntPtr.Zero);
                        }
                        finally { RestoreFrames(parked); }

                        // Any other result, or an exception, falls through to the message box
                        // below after the finally has freed everything.
                        if (hr == S_OK)
                            return manageWanted || pressed == ID_MANAGE;
                        Log("TaskDialogIndirect failed hr=0x" + hr.ToString("x8"));
                    }
                    else
                    {
                        Log("TaskDialogIndirect unavailable (actctx=" + activated + ") -> MessageBox");
                    }
                }
                catch (Exception ex) { Log("status card dialog failed: " + ex.Message); }
                finally
                {
                    // Button memory, the callback and the activation context are released on every
                    // way out of the task dialog attempt.
                    FreeButtons(buttons, buttonCount);
                    callbackRef = null;
                    openHwnd = IntPtr.Zero;
                    if (activated) DeactivateActCtx(0, cookie);
                    // A null handle is skipped as well as the failure value, so only a context
                    // that was actually created is released.
                    if (actctx != new IntPtr(-1) && actctx != IntPtr.Zero) ReleaseActCtx(actctx);
                }

                // The modal fallback when the task dialog could not be shown.
                try
                {
                    // Reached only when the task dialog was unavailable, failed or threw. The
                    // question is asked again in a message box, and Yes means open the manager.
                    var view = CardView.Of(host);
                    string warn = view.StaleConfigFooter;
                    var owner = GetActiveWindow();
                    var parked = DisableOtherFrames(owner);
                    try
                    {
                        int r = MessageBoxW(owner,
                            Headline(view) + "\n\n" + Explanation(view) + "\n\n"
                            + view.Diagnostics
                            + (warn != null ? "\n\n" + warn : "")
                            + "\n\nOpen the ZalvaTix Setup manager?",
                            title, MB_YESNO | (warn != null ? MB_ICONWARNING : MB_ICONINFORMATION));
                        return r == IDYES;
                    }
                    finally { RestoreFrames(parked); }
                }
                catch { return false; }
            }
            finally
            {
                // Cleared on every exit from the try, so a thrown dialog cannot leave later calls
                // only raising a window that is gone.
                isOpen = false;
                openHwnd = IntPtr.Zero;
            }
        }

        private static TASKDIALOGCONFIG BuildConfig(CardView v, string content, string headline, out IntPtr buttons, out int buttonCount)
        {
            var defs = ButtonsFor(v.State);
            buttonCount = defs.Length;
            // With no buttons nothing is allocated, and FreeButtons accepts the zero pointer.
            buttons = defs.Length > 0 ? Marshal.AllocHGlobal(ButtonStride * defs.Length) : IntPtr.Zero;
            for (int i = 0; i < defs.Length; i++)
            {
                Marshal.WriteInt32(buttons, i * ButtonStride, defs[i]);
                // Each label is a separate unmanaged string. FreeButtons reads the pointers back
                // from offset 4 to free them.
                Marshal.WriteIntPtr(buttons, i * ButtonStride + 4, Marshal.StringToHGlobalUni(Label(defs[i], v)));
            }

            string footer = Footer(v);
            var mainIcon = v.MainIcon();
            // Command links are used only when there are custom buttons. Downloading gets a real
            // bar, indeterminate states get a marquee, and every other state gets no bar.
            uint flags = TDF_ALLOW_DIALOG_CANCELLATION | TDF_ENABLE_HYPERLINKS | TDF_EXPAND_FOOTER_AREA | TDF_CALLBACK_TIMER
                       | (defs.Length > 0 ? TDF_USE_COMMAND_LINKS : 0u)
                       | (v.State == CardState.Downloading ? TDF_SHOW_PROGRESS_BAR
                          : Card.IsIndeterminate(v.State) ? TDF_SHOW_MARQUEE_PROGRESS_BAR : 0u);

            var cfg = new TASKDIALOGCONFIG
            {
                cbSize = (uint)Marshal.SizeOf<TASKDIALOGCONFIG>(),
                hwndParent = GetActiveWindow(),
                dwFlags = flags | ((mainIcon != IntPtr.Zero) ? TDF_USE_HICON_MAIN : 0u),
                dwCommonButtons = TDCBF_CLOSE_BUTTON,
                pszWindowTitle = cardTitle,
                mainIcon = mainIcon,
                pszMainInstruction = headline,
                pszContent = content,
                cButtons = (uint)defs.Length,
                pButtons = buttons,
                nDefaultButton = defs.Length > 0 ? defs[0] : IDCLOSE,
                pszExpandedInformation = v.Diagnostics,
                pszCollapsedControlText = "Details",
                pszExpandedControlText = "Details",
                footerIcon = footer != null ? TD_WARNING_ICON : IntPtr.Zero,
                pszFooter = footer,
                pfCallback = callbackRef != null ? Marshal.GetFunctionPointerForDelegate(callbackRef) : IntPtr.Zero,
                cxWidth = 260,
            };
            return cfg;
        }

        /// One line per button, label and all, in the order the card offers
        /// them.
        internal static string ButtonText(CardView v)
        {
            var sb = new StringBuilder();
            foreach (var id in ButtonsFor(v.State))
                sb.Append(id).Append(':').Append(Label(id, v)).Append('\n');
            return sb.ToString();
        }

        private static void FreeButtons(IntPtr buttons, int count)
        {
            if (buttons == IntPtr.Zero) return;
            for (int i = 0; i < count; i++)
            {
                IntPtr s = Marshal.ReadIntPtr(buttons, i * ButtonStride + 4);
                if (s != IntPtr.Zero) Marshal.FreeHGlobal(s);
            }
            Marshal.FreeHGlobal(buttons);
        }

        private static int Callback(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, IntPtr refData)
        {
            try
            {
                switch (msg)
                {
                    case TDN_CREATED:
                        openHwnd = hwnd;
                        // created tells Sync to start the marquee, because the first page is not
                        // reached by navigation.
                        Sync(hwnd, created: true);
                        break;
                    case TDN_HYPERLINK_CLICKED:
                        // lParam is the href of the clicked link; only "settings" is acted on.
                        if (Marshal.PtrToStringUni(lParam) == "settings") host.OpenSettings();
                        break;
                    case TDN_NAVIGATED:
                        // A navigated page starts with a fresh bar, so the marquee has to be
                        // switched on again.
                        StartMarqueeIfChecking(hwnd, shown);
                        break;
                    case TDN_TIMER:
                        // The page is rebuilt when the state changes; this
                        // keeps an open card live in between.
                        Sync(hwnd, created: false);
                        break;
                    case TDN_BUTTON_CLICKED:
                        return OnButton((int)wParam);
                    case TDN_DESTROYED:
                        break;
                }
            }
            catch (Exception ex) { Log("status card callback failed: " + ex.Message); }
            // Exceptions are caught here so none crosses back into comctl32.
            return 0;
        }

        /// <summary>
        /// A TDN_BUTTON_CLICKED result of S_FALSE (1) keeps the dialog open; S_OK (0) lets it close
        /// with that button.
        /// </summary>
        internal static int OnButton(int id)
        {
            switch (id)
            {
                case ID_CHECK: host.CheckNow(); return 1;      // 1 == IDOK: keep the card open, it is polling
                case ID_DOWNLOAD: host.StartDownload(); return 1;
                case ID_RETRY: host.Retry(); return 1;
                case ID_CANCEL_DL: host.CancelDownload(); return 1;
                case ID_ABANDON: host.CancelDownload(); return 1;
                case ID_DISMISS: host.Dismiss(); return 1;
                case ID_MANAGE: manageWanted = true; return 0;  // 0 == IDCANCEL: close, the caller opens it
                default: return 0;
            }
        }

        /// Called from TDN_CREATED and from the timer. A change of state,
        /// links or buttons navigates to a rebuilt page; otherwise only the
        /// progress and the texts that changed are updated.
        internal static void Sync(IntPtr hwnd, bool created)
        {
            var v = CardView.Of(host);
            var state = v.State;
            string text = Content(v);
            string head = Headline(v);
            // Links only render when the page is built, so a change that
            // adds or removes one has to navigate.
            bool linksChanged = text != shownText
                && (text.IndexOf("<a ", StringComparison.Ordinal) >= 0
                    || (shownText != null && shownText.IndexOf("<a ", StringComparison.Ordinal) >= 0));

            string buttons = ButtonText(v);
            if (state != shown || linksChanged || buttons != shownButtons)
            {
                shown = state;
                // The new page's bar starts empty, so the next tick has to send the position
                // again.
                shownPercent = -1;
                shownText = text;
                shownHead = head;
                shownButtons = buttons;
                var cfg = BuildConfig(v, text, head, out var btns, out int n);
                SendMessageCfg(hwnd, TDM_NAVIGATE_PAGE, IntPtr.Zero, ref cfg);
                Op("navigate", shownText);
                // The labels are freed only after the synchronous send has returned.
                FreeButtons(btns, n);
                StartMarqueeIfChecking(hwnd, state);
                return;
            }

            int percent = v.Percent;
            // Only Downloading has a bar with a position. The update is sent only when the
            // percentage changed.
            if (state == CardState.Downloading && percent != shownPercent)
            {
                shownPercent = percent;
                SendMessageW(hwnd, TDM_SET_PROGRESS_BAR_POS, shownPercent, IntPtr.Zero);
                Op("progress", shownPercent.ToString(CultureInfo.InvariantCulture));
            }
            if (text != shownText) { shownText = text; SetText(hwnd, TDE_CONTENT, text); Op("content", text); }
            if (head != shownHead) { shownHead = head; SetText(hwnd, TDE_MAIN_INSTRUCTION, head); Op("headline", head); }
            // When the dialog is first created there was no navigation, so the marquee is started
            // here.
            if (created) StartMarqueeIfChecking(hwnd, state);
        }

        /// Checking has no number to show. A bar pinned empty reads as
        /// broken and a bar pinned full claims progress it does not
        /// measure.
        private static void StartMarqueeIfChecking(IntPtr hwnd, CardState state)
        {
            if (!Card.IsIndeterminate(state)) return;
            // wParam 1 turns the marquee on, and lParam sets the time between animation steps in
            // milliseconds.
            SendMessageW(hwnd, TDM_SET_PROGRESS_BAR_MARQUEE, 1, new IntPtr(30));
        }

        private static void SetText(IntPtr hwnd, int element, string text)
        {
            // The string only has to outlive the synchronous send.
            IntPtr p = Marshal.StringToHGlobalUni(text);
            try { SendMessageW(hwnd, TDM_UPDATE_ELEMENT_TEXT, new IntPtr(element), p); }
            finally { Marshal.FreeHGlobal(p); }
        }

        private static void Log(string s) => Logger?.Invoke(s);

        private static void Op(string op, string arg) => Ops?.Invoke(op, arg);
    }
}
