/*
 * Tests the pure decisions behind on-screen badges: how an editor frame is judged, how alt text is
 * classified, whether a deck is cached as ours, badge slot reuse, clipping chrome to the slide
 * pane, z-order anchoring and the calibration cache. Fake probes count their calls, and a settable
 * clock replaces time. The tests therefore check both the answers and how often the expensive work
 * behind them would run.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ZalvaTix.Tests
{
    public class BadgeRuleTests
    {
        [Fact]
        public void FrameLayoutTellsTheFourAreas()
        {
            // Only a "PPTFrameClass" frame is judged as an editor. The visibility flags pair with
            // the child class names, and in these cases the verdict follows the MDIClient child.
            // It is OnScreen when MDIClient is visible, Hidden when it is not, and Unreadable when
            // the frame has no MDIClient child.
            var kids = new List<string> { "ToolbarWindow32", "MDIClient" };
            Assert.Equal(SlideArea.NotAnEditor, FrameLayout.Judge("PodiumParent", kids, new List<bool> { true, true }));
            Assert.Equal(SlideArea.OnScreen, FrameLayout.Judge("PPTFrameClass", kids, new List<bool> { false, true }));
            Assert.Equal(SlideArea.Hidden, FrameLayout.Judge("PPTFrameClass", kids, new List<bool> { true, false }));
            Assert.Equal(SlideArea.Unreadable, FrameLayout.Judge("PPTFrameClass", new List<string> { "MsoCommandBar" }, new List<bool> { true }));
            // An Unreadable frame still gets chrome drawn, while a Hidden one does not.
            Assert.True(FrameLayout.DrawsOurChrome(SlideArea.Unreadable));
            Assert.False(FrameLayout.DrawsOurChrome(SlideArea.Hidden));
        }

        /// <summary>
        /// The cases cover empty text, INFO in any case, the Installed marker, a link without a
        /// scheme (Malformed), plain http (Blocked), a host that only begins with the expected name
        /// (Blocked) and an https subdomain with a question (Link).
        /// </summary>
        [Theory]
        [InlineData("", "Empty")]
        [InlineData("INFO", "Info")]
        [InlineData("Installed", "Installed")]
        [InlineData("zalvatix.com/abc", "Malformed")]
        [InlineData("http://zalvatix.com/abc", "Blocked")]
        [InlineData("https://zalvatix.com.example.org/abc", "Blocked")]
        [InlineData("https://live.zalvatix.com/abc?question=1", "Link")]
        public void MarkerLinkClassifiesTheAltText(string alt, string kind)
        {
            Assert.Equal(kind, MarkerLink.Classify(alt).ToString());
        }

        /// <summary>
        /// DeckId and SlideCount are what the cache is expected to key on. Walk counts each full
        /// walk and returns whatever Answer holds at that moment.
        /// </summary>
        private sealed class Deck : IDeckProbe
        {
            public long DeckId { get; set; } = 7;
            public int SlideCount { get; set; } = 3;
            public DeckWalk Answer = DeckWalk.No;
            public int Walks;
            public DeckWalk Walk() { Walks++; return Answer; }
        }

        [Fact]
        public void ADeckIsWalkedOnceAndAgainOnANewSlideCount()
        {
            // The first IsOurs walks and gets No, and the second reuses it. A new slide count
            // makes the cached answer stale, so the third call walks again and returns the new
            // Yes, giving two walks in all.
            var p = new Deck();
            var decks = new DeckState(() => 0);
            Assert.False(decks.IsOurs(p));
            Assert.False(decks.IsOurs(p));
            p.SlideCount = 4;
            p.Answer = DeckWalk.Yes;
            Assert.True(decks.IsOurs(p));
            Assert.Equal(2, p.Walks);
        }

        [Fact]
        public void AWalkWithNoAnswerIsRepeatedAfterAWhile()
        {
            // The clock starts at 0. A NoAnswer result is not reused forever: the call at the same
            // time does not walk, and the call once NO_ANSWER_RETRY_MS has passed does.
            int now = 0;
            var p = new Deck { Answer = DeckWalk.NoAnswer };
            var decks = new DeckState(() => now);
            decks.IsOurs(p);
            decks.IsOurs(p);
            now = DeckState.NO_ANSWER_RETRY_MS;
            decks.IsOurs(p);
            Assert.Equal(2, p.Walks);
        }

        [Fact]
        public void ASlideWithAMarkerMakesTheDeckOursUntilItLosesIt()
        {
            var p = new Deck();
            var decks = new DeckState(() => 0);
            // A marker seen on slide 257 makes the deck ours without another walk. When the same
            // slide shows no marker, the next IsOurs has to walk again and gets the fake's No.
            decks.IsOurs(p);
            decks.ObserveSlide(p, 257, SlideLook.Marker);
            Assert.True(decks.IsOurs(p));
            Assert.Equal(1, p.Walks);
            decks.ObserveSlide(p, 257, SlideLook.NoMarker);
            Assert.False(decks.IsOurs(p));
            Assert.Equal(2, p.Walks);
        }

        [Fact]
        public void DecksAreForgottenOnlyWhenEveryWindowNamedItsDeck()
        {
            var p = new Deck();
            var decks = new DeckState(() => 0);
            decks.IsOurs(p);
            // With an empty keep set, passing false keeps the cached entry and passing true drops
            // it. In the second case the next IsOurs walks again.
            decks.RetainOnly(new HashSet<long>(), false);
            decks.IsOurs(p);
            Assert.Equal(1, p.Walks);
            decks.RetainOnly(new HashSet<long>(), true);
            decks.IsOurs(p);
            Assert.Equal(2, p.Walks);
        }

        [Fact]
        public void BadgeSlotsKeepAdoptGrowAndListSpares()
        {
            // The pool holds owners a, empty and b, all in frame f. Wanting c and a, a keeps slot
            // 0, c takes the empty slot 1 and b's slot 2 is listed as spare. Wanting a, c, d and
            // e, d reuses slot 2 and e grows the pool to slot 3, leaving nothing spare.
            IntPtr a = new IntPtr(1), b = new IntPtr(2), c = new IntPtr(3), d = new IntPtr(4), e = new IntPtr(5), f = new IntPtr(10);
            var poolOwners = new List<IntPtr> { a, IntPtr.Zero, b };
            var poolFrames = new List<IntPtr> { f, IntPtr.Zero, f };
            var slots = new List<int>();
            var spare = new List<int>();
            BadgeSlots.Assign(poolOwners, poolFrames, new List<IntPtr> { c, a }, new List<IntPtr> { f, f }, slots, spare);
            Assert.Equal(new[] { 1, 0 }, slots);
            Assert.Equal(new[] { 2 }, spare);
            BadgeSlots.Assign(poolOwners, poolFrames, new List<IntPtr> { a, c, d, e }, new List<IntPtr> { f, f, f, f }, slots, spare);
            Assert.Equal(new[] { 0, 1, 2, 3 }, slots);
            Assert.Empty(spare);
        }

        [Fact]
        public void ChromeClipDrawsClipsHidesAndFailsOpen()
        {
            // Inside the bound gives Draw, straddling its right edge gives Clip and wholly outside
            // gives Hide. With the flag false, or with a default, empty bound, the result is Draw.
            var bound = new ScreenBox(0, 0, 100, 100);
            Assert.Equal(ClipVerdict.Draw, ChromeClip.Consider(new ScreenBox(10, 10, 20, 20), bound, true));
            Assert.Equal(ClipVerdict.Clip, ChromeClip.Consider(new ScreenBox(90, 10, 110, 20), bound, true));
            Assert.Equal(ClipVerdict.Hide, ChromeClip.Consider(new ScreenBox(110, 10, 120, 20), bound, true));
            Assert.Equal(ClipVerdict.Draw, ChromeClip.Consider(new ScreenBox(110, 10, 120, 20), bound, false));
            Assert.Equal(ClipVerdict.Draw, ChromeClip.Consider(new ScreenBox(110, 10, 120, 20), default(ScreenBox), true));
        }

        [Fact]
        public void PaneBoundRejectsWhatDescribesNoPaneAndRefineNarrows()
        {
            var owner = new ScreenBox(0, 0, 1000, 800);
            ScreenBox pane;
            Assert.True(ChromeClip.PaneBound(owner, 20, 75, 17, 300, out pane));   // a scroll bar past a quarter is ignored
            Assert.True(pane.Same(new ScreenBox(200, 0, 983, 600)));
            // Rejected cases: a zero second value, a first value of 101, and an owner of no width.
            Assert.False(ChromeClip.PaneBound(owner, 20, 0, 17, 17, out pane));
            Assert.False(ChromeClip.PaneBound(owner, 101, 75, 17, 17, out pane));
            Assert.False(ChromeClip.PaneBound(new ScreenBox(0, 0, 0, 800), 20, 75, 17, 17, out pane));

            var bound = new ScreenBox(100, 100, 900, 700);
            // With the flag true the bound is narrowed to its overlap with the pane. A pane that
            // does not overlap it, or a false flag, leaves the bound as it was.
            Assert.True(ChromeClip.Refine(bound, new ScreenBox(200, 0, 983, 600), true).Same(new ScreenBox(200, 100, 900, 600)));
            Assert.True(ChromeClip.Refine(bound, new ScreenBox(0, 0, 50, 50), true).Same(bound));
            Assert.True(ChromeClip.Refine(bound, new ScreenBox(200, 0, 983, 600), false).Same(bound));
        }

        [Fact]
        public void BandAnchorUsesTheWindowAboveUnlessItIsTopmost()
        {
            // The window above is used unless it is topmost; a false first flag also falls back to
            // the top of the band.
            Assert.Equal(AnchorStep.UseThisWindow, BandAnchor.Consider(true, false));
            Assert.Equal(AnchorStep.UseTopOfBand, BandAnchor.Consider(true, true));
            Assert.Equal(AnchorStep.UseTopOfBand, BandAnchor.Consider(false, false));
        }

        // PointsToScreenPixels answers only while the slide pane is active, as in PowerPoint.
        private sealed class Pane : ICalibProbe
        {
            /// <summary>
            /// TakeMap fails unless slidePane is set, and the tests expect takes to succeed
            /// although slidePane starts false. They therefore rely on the calibration activating
            /// the slide pane itself. Takes counts only successful takes.
            /// </summary>
            public bool slidePane, broken;
            public int slide = 256;
            public double ax = 100;
            public int Takes;
            public int ActivePane() { return slidePane ? 1 : 6; }
            public void ActivateSlidePane() { slidePane = true; }
            public void RestorePane(int pane) { slidePane = pane == 1; }
            public int SlideIdNow() { return slide; }
            public int MonitorDpi() { return 96; }
            public bool TakeMap(out double ax, out double sx, out double ay, out double sy)
            {
                ax = this.ax; sx = 1.5; ay = 50; sy = 1.5;
                if (!slidePane || broken) return false;
                Takes++;
                return true;
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty log, the
        /// clock at 5000 and a fresh fake pane.
        /// </summary>
        private readonly List<string> calibLog = new List<string>();
        private int clock = 5000;
        private Calibrations calibs;
        private readonly Pane pane = new Pane();

        private Calib Take(int tick, ScreenBox owner)
        {
            // The clock moves forward by RETAKE_MS before every take, so each call comes a full
            // retake interval after the previous one.
            clock += Calibrations.RETAKE_MS;
            return calibs.Take(new IntPtr(9), pane.slide, 0, pane, owner, tick);
        }

        public BadgeRuleTests() { calibs = new Calibrations(() => clock, calibLog.Add); }

        [Fact]
        public void AFirstTakeIsProvisionalUntilConfirmedAndAMoveShiftsIt()
        {
            var box = new ScreenBox(0, 0, 800, 600);
            // After ticks 1 to 4 only two real takes are counted, at ticks 2 and 3, and tick 4
            // reuses the confirmed calibration.
            Assert.Null(Take(1, box));          // the slide is not steady yet
            Assert.Equal(100, Take(2, box).ax);
            Take(3, box);                       // the confirming take
            Take(4, box);
            Assert.Equal(2, pane.Takes);
            // The owner moves by 10 and 5 without a change of size. The expected ax of 110 is the
            // cached 100 shifted by 10, with no new take.
            Assert.Equal(110, Take(5, new ScreenBox(10, 5, 810, 605)).ax);
            Assert.Equal(2, pane.Takes);
        }

        [Fact]
        public void AResizeIsReTakenOnceSteadyAndFailedReTakesStopUntilTheSlideChanges()
        {
            // Ticks 1 to 3 settle and confirm a calibration for the 800x600 window before it is
            // resized.
            for (int t = 1; t <= 3; t++) Take(t, new ScreenBox(0, 0, 800, 600));
            var bigger = new ScreenBox(0, 0, 1000, 700);
            pane.ax = 120;
            Assert.Null(Take(4, bigger));       // still moving
            Assert.Equal(120, Take(5, bigger).ax);
            Assert.Equal("badges: calibration stale (window resized or moved across DPI) - re-taking", calibLog[1]);

            Take(6, bigger);                    // confirmed

            pane.broken = true;
            var other = new ScreenBox(0, 0, 900, 700);
            // Seven failing re-takes are tried, but the log grows by exactly MAX_RETAKES lines
            // beyond the two before. That count is expected to bound the attempts.
            for (int t = 7; t < 14; t++) Assert.Null(Take(t, other));
            Assert.Equal(2 + Calibrations.MAX_RETAKES, calibLog.Count);

            // Another slide starts with no failures behind it.
            pane.broken = false;
            pane.slide = 257;
            // A new slide id clears the failure count. It is again not steady on its first tick
            // and is taken on its second.
            Assert.Null(Take(14, other));       // the slide is not steady yet
            Assert.Equal(120, Take(15, other).ax);
        }
    }
}
