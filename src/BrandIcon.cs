using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalvaTix
{
    // The add-in's own mark, bare or with the badge variant, loaded from the bundled PNG
    // files as an HICON for the slide badges.
    //
    // GDI+ is called through P/Invoke and every failure yields IntPtr.Zero, so a missing
    // file or a GDI+ that will not start leaves the caller to fall back. Results are
    // cached per file.
    internal static class BrandIcon
    {
        private static readonly int[] SIZES = { 16, 24, 32, 40, 48, 64, 80, 128, 256 };
        private static IntPtr gdipToken;
        /// <summary>
        /// Keyed by full path. A failure after the bitmap step is cached as IntPtr.Zero and not
        /// retried. Startup and file-read failures return before caching, so they are tried again.
        /// </summary>
        private static readonly Dictionary<string, IntPtr> cache = new Dictionary<string, IntPtr>();

        /// <summary>
        /// Field order and types follow the GDI+ startup input that GdiplusStartup reads by
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StartupInput
        {
            public uint GdiplusVersion;
            public IntPtr DebugEventCallback;
            public int SuppressBackgroundThread;
            public int SuppressExternalCodecs;
        }

        [DllImport("gdiplus.dll", EntryPoint = "GdiplusStartup")]
        private static extern int GdiplusStartup(out IntPtr token, ref StartupInput input, IntPtr output);
        [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromFile", CharSet = CharSet.Unicode)]
        private static extern int GdipCreateBitmapFromFile(string filename, out IntPtr bitmap);
        [DllImport("gdiplus.dll", EntryPoint = "GdipCreateHICONFromBitmap")]
        private static extern int GdipCreateHICONFromBitmap(IntPtr bitmap, out IntPtr hicon);
        [DllImport("gdiplus.dll", EntryPoint = "GdipDisposeImage")]
        private static extern int GdipDisposeImage(IntPtr image);

        // True for the bundled badged variants, false for anything else.
        internal static bool IsBadged(string file)
        {
            return file != null && Path.GetFileName(file)
                .StartsWith(BADGE_PREFIX, StringComparison.Ordinal);
        }

        private const string BADGE_PREFIX = "icon-badge-";

        // The bundled file the icon would be read from, or null. Exposed apart from
        // Get so a caller can say which file it is using.
        internal static string Pick(string dir, int wanted, bool withBadge)
        {
            string prefix = withBadge ? BADGE_PREFIX : "icon-";
            string pick = null; int pickCost = int.MaxValue;
            foreach (int size in SIZES)
            {
                string f = Path.Combine(dir, prefix + size + ".png");
                if (!File.Exists(f)) continue;
                // The nearest size wins; at equal distance the larger one, since
                // scaling down looks better than scaling up.
                int cost = Math.Abs(size - wanted) * 2 + (size < wanted ? 1 : 0);
                if (cost < pickCost) { pickCost = cost; pick = f; }
            }
            // The fallback is used only when no file of the prefix exists, so a missing badged set
            // degrades to the plain mark.
            if (pick != null) return pick;
            // Otherwise the plain 32 px mark, if it is there.
            string fallback = Path.Combine(dir, "icon-32.png");
            return File.Exists(fallback) ? fallback : null;
        }

        // Any bundled icon family by its file prefix, at the nearest size, as an HICON
        // or IntPtr.Zero.
        internal static IntPtr GetNamed(string dir, string prefix, int wanted)
        {
            // Unlike Pick, there is no 32 px fallback here; a family with no file gives
            // IntPtr.Zero.
            string pick = null; int pickCost = int.MaxValue;
            foreach (int size in SIZES)
            {
                string f = Path.Combine(dir, prefix + size + ".png");
                if (!File.Exists(f)) continue;
                int cost = Math.Abs(size - wanted) * 2 + (size < wanted ? 1 : 0);
                if (cost < pickCost) { pickCost = cost; pick = f; }
            }
            return pick != null ? Load(pick) : IntPtr.Zero;
        }

        internal static IntPtr Get(string dir, int wanted, bool withBadge)
        {
            string pick = Pick(dir, wanted, withBadge);
            return pick != null ? Load(pick) : IntPtr.Zero;
        }

        private static IntPtr Load(string file)
        {
            // One lock for the whole load, so two callers start GDI+ once and make one icon.
            lock (cache)
            {
                if (cache.TryGetValue(file, out IntPtr hit)) return hit;
                IntPtr hicon = IntPtr.Zero;
                try
                {
                    if (gdipToken == IntPtr.Zero)
                    {
                        // Version 1 with every other field zero.
                        StartupInput input = new StartupInput { GdiplusVersion = 1 };
                        if (GdiplusStartup(out gdipToken, ref input, IntPtr.Zero) != 0) return IntPtr.Zero;
                    }
                    // Status 0 is success in GDI+. A null bitmap counts as failure too.
                    if (GdipCreateBitmapFromFile(file, out IntPtr bm) != 0 || bm == IntPtr.Zero)
                        return IntPtr.Zero;
                    try
                    {
                        if (GdipCreateHICONFromBitmap(bm, out IntPtr icon) == 0) hicon = icon;
                    }
                    finally
                    {
                        // The bitmap is only needed to make the icon, so it is released whether or
                        // not that worked.
                        GdipDisposeImage(bm);
                    }
                }
                catch { hicon = IntPtr.Zero; }   // no GDI+ on this machine → the plain dot, not a dead add-in
                cache[file] = hicon;
                return hicon;
            }
        }
    }
}
