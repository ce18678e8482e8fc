using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // Slide↔screen calibration, kept per window rather than in one shared set.
    internal interface ICalibProbe
    {
        int ActivePane();
        void ActivateSlidePane();
        void RestorePane(int pane);
        // 0 - the slide now shown is not known.
        int SlideIdNow();
        bool TakeMap(out double ax, out double sx, out double ay, out double sy);
        /// <summary>
        /// 0 when the DPI is unknown; Take then gives up for this call.
        /// </summary>
        int MonitorDpi();
    }

    // screen_x = ax + slide_px * sx, screen_y = ay + slide_py * sy, as taken against
    // the window box `owner`.
    internal sealed class Calib
    {
        internal double ax, sx;
        internal double ay, sy;
        internal ScreenBox owner;          // the window whose box ax/ay were taken against
        internal bool valid;
        internal int dpi;                 // the monitor DPI at take time
        internal int layout;               // the window's pane layout at take time
    }

    // One calibration per window handle. A map whose window changed size, DPI or pane
    // layout is re-taken, at most once per RETAKE_MS and at most MAX_RETAKES times in a
    // row; a same-size move only shifts the offset. A re-taken map is provisional until
    // a confirming take agrees with it.
    internal sealed class Calibrations
    {
        internal const int RETAKE_MS = 1000;
        internal const int MAX_RETAKES = 3;
        internal const int MAX_CONFIRMS = 2;

        /// <summary>
        /// A millisecond count. Elapsed time is an int subtraction, so a clock that wraps still
        /// gives the right difference.
        /// </summary>
        private readonly Func<int> nowMs;
        private readonly Action<string> log;
        private readonly Dictionary<IntPtr, Win> byOwner = new Dictionary<IntPtr, Win>();

        internal Calibrations(Func<int> nowMs, Action<string> log)
        {
            this.nowMs = nowMs;
            this.log = log;
        }

        private Win Get(IntPtr owner)
        {
            Win w;
            if (!byOwner.TryGetValue(owner, out w)) byOwner[owner] = w = new Win();
            return w;
        }

        internal int Count { get { return byOwner.Count; } }

        // 0 when no map exists for the owner.
        internal int MapSlide(IntPtr owner)
        {
            Win w;
            return byOwner.TryGetValue(owner, out w) ? w.mapSlide : 0;
        }

        // The scale is compared with a tolerance of 1/200, the offsets within a pixel,
        // so only real changes are logged.
        internal bool WorthLogging(IntPtr owner, int slideId, double sx,
            double relX, double relY)
        {
            Win w = Get(owner);
            // With sx at 2.0, a drift of up to 0.01 is not logged.
            if (w.loggedSlide == slideId && Math.Abs(sx - w.loggedSx) <= sx / 200.0 &&
                Math.Abs(relX - w.loggedX) < 1 && Math.Abs(relY - w.loggedY) < 1) return false;
            w.loggedSlide = slideId; w.loggedSx = sx; w.loggedX = relX; w.loggedY = relY;
            return true;
        }

        /// <summary>
        /// Returns the owner's map for slideId, or null when none can be used this call. Geometry
        /// and slide are sampled once per tick, so repeated calls in one tick see the same
        /// readings.
        /// </summary>
        internal Calib Take(IntPtr owner, int slideId, int paneLayout,
            ICalibProbe probe, ScreenBox ownerNow, int tick)
        {
            if (slideId == 0) return null;
            Win w = Get(owner);
            if (w.seenTick != tick)
            {
                // The slide must match the previous tick's, so the first tick on a new slide
                // always returns null.
                w.slideSteady = slideId == w.seenSlide;
                w.seenSlide = slideId;
                w.seenTick = tick;
                w.settled = ownerNow.Same(w.lastSeen);
                w.lastSeen = ownerNow;
            }
            if (!w.slideSteady) return null;     // mid slide navigation - no stable slide to time against
            int monDpi = probe.MonitorDpi();
            if (monDpi == 0) return null;
            // A direct read wins outright and ends any provisional state.
            if (TakeMap(w, slideId, paneLayout, probe, ownerNow, monDpi, tick))
            {
                w.provisional = false;
                w.retakesFailed = 0;
                return w.map;
            }
            // A provisional map is confirmed by one more take while the window is steady
            // on the slide it is for.
            if (w.provisional && w.mapSlide == slideId && w.settled
                && tick != w.lastTakeTick)
            {
                // The tick check keeps the take that made the map from counting as its own
                // confirmation.
                Confirm(w, slideId, paneLayout, probe, ownerNow, monDpi, tick);
                if (w.map.valid) return w.map;
            }
            // Only the position may differ here. A window moved 30 px right and 5 down shifts ax
            // by 30 and ay by 5.
            if (w.mapSlide == slideId && w.map.valid && SameLayout(paneLayout, w.map.layout) &&
                ownerNow.Width == w.map.owner.Width && ownerNow.Height == w.map.owner.Height &&
                monDpi == w.map.dpi)
            {
                // A move with the same size is a pure translation - the offset absorbs it.
                w.map.ax += ownerNow.left - w.map.owner.left;
                w.map.ay += ownerNow.top - w.map.owner.top;
                w.map.owner = ownerNow;
                return w.map;
            }
            // These two only choose the log message below.
            bool dimsMoved = w.mapSlide == slideId && w.map.valid;
            bool layoutMoved = dimsMoved && !SameLayout(paneLayout, w.map.layout);
            // No steady window, no re-take.
            if (!w.settled) { w.retakesFailed = 0; return null; }
            // Re-take at most once per RETAKE_MS and at most MAX_RETAKES in a row.
            int now = nowMs.Invoke();
            // A new slide resets both the throttle and the failure cap.
            if (w.armedSlide != slideId) { w.armedSlide = slideId; w.lastRetake = 0; w.retakesFailed = 0; }
            if (w.lastRetake != 0 && now - w.lastRetake < RETAKE_MS) return null;
            // After MAX_RETAKES failures in a row, nothing more is tried until the slide changes
            // or a take succeeds.
            if (w.retakesFailed >= MAX_RETAKES) return null;
            w.lastRetake = now;
            log.Invoke(layoutMoved ? "badges: calibration stale (the pane layout changed) - re-taking"
                : dimsMoved ? "badges: calibration stale (window resized or moved across DPI) - re-taking"
                : "badges: no calibration for this slide - taking one via the slide pane");
            // One take through the slide pane, with the previously active pane restored
            // afterwards; the result is provisional.
            int oldPane = probe.ActivePane();
            // Activating the slide pane changes what the user sees, so the old pane is restored
            // whether or not the take worked.
            probe.ActivateSlidePane();
            bool taken = TakeMap(w, slideId, paneLayout, probe, ownerNow, monDpi, tick);
            // A take that raced a slide change is thrown away and does not count against the cap.
            bool stale = taken && !StillOnSlide(w, slideId, probe);
            if (stale) taken = false;
            probe.RestorePane(oldPane);
            if (taken)
            {
                w.retakesFailed = 0;
                w.provisional = true; w.confirms = 0; w.wasAx = w.map.ax;
                w.wasAy = w.map.ay; w.wasSx = w.map.sx;
                return w.map;
            }
            if (!stale) w.retakesFailed++;
            w.map.valid = false;
            return null;
        }

        // The slide may have changed while the take ran; re-reading it catches that.
        private bool StillOnSlide(Win w, int slideId, ICalibProbe probe)
        {
            int now = probe.SlideIdNow();
            if (now == slideId) return true;
            // With mapSlide reset to 0, no later call treats this map as belonging to any slide.
            w.map.valid = false; w.mapSlide = 0; w.provisional = false;
            log.Invoke(now == 0
                ? "badges: could not say which slide the calibration is of - dropping it"
                : "badges: slide changed under the calibration - dropping it");
            return false;
        }

        // A confirming take that agrees with the provisional one (offsets within a
        // pixel, scale within 1/200) makes the map trusted; one that does not becomes
        // the new baseline. After MAX_CONFIRMS the map is trusted anyway.
        private void Confirm(Win w, int slideId, int paneLayout, ICalibProbe probe,
            ScreenBox ownerNow, int monDpi, int tick)
        {
            if (w.confirms >= MAX_CONFIRMS) { w.provisional = false; return; }
            // Counted before the take, so a failed take still uses up an attempt.
            w.confirms++;
            int oldPane = probe.ActivePane();
            probe.ActivateSlidePane();
            bool taken = TakeMap(w, slideId, paneLayout, probe, ownerNow, monDpi, tick);
            if (taken && !StillOnSlide(w, slideId, probe)) taken = false;
            probe.RestorePane(oldPane);
            // The map stays provisional and is tried again on a later tick; if the slide changed,
            // StillOnSlide has already dropped it.
            if (!taken) return;
            if (Math.Abs(w.map.ax - w.wasAx) < 1.0 && Math.Abs(w.map.ay - w.wasAy) < 1.0 &&
                Math.Abs(w.map.sx - w.wasSx) <= w.wasSx / 200.0)
                w.provisional = false;
            else
            {
                log.Invoke("badges: the calibration moved while it was being confirmed - re-taking");
                // The new reading becomes the baseline for the next confirmation.
                w.wasAx = w.map.ax; w.wasAy = w.map.ay; w.wasSx = w.map.sx;
            }
        }

        // An unknown (0) layout on either side matches.
        private static bool SameLayout(int now, int taken)
        { return now == 0 || taken == 0 || now == taken; }

        // What one take does on success: the result lands on that window's calibration.
        private static bool TakeMap(Win w, int slideId, int paneLayout, ICalibProbe probe,
            ScreenBox ownerNow, int monDpi, int tick)
        {
            double ax, sx, ay, sy;
            if (!probe.TakeMap(out ax, out sx, out ay, out sy)) return false;
            w.map.ax = ax; w.map.sx = sx; w.map.ay = ay; w.map.sy = sy;
            w.map.owner = ownerNow; w.map.dpi = monDpi;
            // An unknown layout (0) keeps the one recorded before.
            if (paneLayout != 0) w.map.layout = paneLayout;
            w.map.valid = true;
            w.mapSlide = slideId;
            w.lastTakeTick = tick;
            return true;
        }

        // Drops the calibrations of every window not in `live`.
        internal void RetainOnly(ICollection<IntPtr> live)
        {
            // Keys are gathered first, because a Dictionary cannot be changed while it is
            // enumerated.
            List<IntPtr> dead = null;
            foreach (IntPtr key in byOwner.Keys)
                if (!live.Contains(key)) (dead ?? (dead = new List<IntPtr>())).Add(key);
            if (dead == null) return;
            foreach (IntPtr key in dead) byOwner.Remove(key);
        }

        private sealed class Win
        {
            public readonly Calib map = new Calib();
            public int mapSlide;              // the slide the map was taken while showing
            public ScreenBox lastSeen;        // window geometry as of the previous tick
            public bool settled;              // ... and whether that is where it was also now
            public int seenSlide;             // the slide the geometry readings above belong to
            public int seenTick;              // ... and which tick they were read on
            public bool slideSteady;          // the SLIDE has not changed since the last observation
            public bool provisional;          // taken by a re-take and not yet confirmed
            public int confirms;              // confirmation takes this calibration (see MAX_CONFIRMS)
            public int lastTakeTick;          // this pass's take must not settle itself
            public double wasAx, wasAy, wasSx; // the value a confirmation is compared against
            public int lastRetake;            // when the last re-take was taken (inertia)
            public int retakesFailed;         // consecutive failed re-takes (cap)
            public int armedSlide;            // the slide the failure cap is working against
            public double loggedSx;            // slide_x_scale at the last logged take ...
            public double loggedX, loggedY;   // ... and its rel_x/rel_y
            public int loggedSlide;            // ... for this slide: log real changes, not nudges
        }
    }
}
