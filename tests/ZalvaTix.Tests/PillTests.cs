/*
 * Tests the small text pill that PillWindows places over a slide, through a fake that records each
 * window call as text, so the expected call sequences can be compared directly. Covered: placement
 * inside the slide's top-right corner, skipping work when nothing changed, clipping or hiding by
 * the bound, laying out again on a new DPI, logging a hide reason only when it changes, destroying
 * pills whose owners are gone, and how PillDismissals keeps a dismissal per deck.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ZalvaTix.Tests
{
    public class PillTests
    {
        // Records what PillWindows asks of the windows; the pill measures 100x20 at 96 DPI.
        private sealed class Ops : IPillOps
        {
            public readonly List<string> Calls = new List<string>();
            public ScreenBox Bound = new ScreenBox(0, 0, 2000, 2000);
            public int Dpi = 96;
            public bool OwnersAlive = true, Visible;
            /// <summary>
            /// Created handles count up from 100, so the first pill is 101 and the second 102,
            /// which the tests look up by value.
            /// </summary>
            private int lastHwnd = 100;

            public int OwnerDpi(IntPtr owner) { return Dpi; }
            /// <summary>
            /// The size scales with DPI: 100x20 at 96 becomes 150x30 at 144.
            /// </summary>
            public void Measure(string text, int dpi, out int w, out int h) { w = 100 * dpi / 96; h = 20 * dpi / 96; }
            public IntPtr Create(IntPtr owner) { return new IntPtr(++lastHwnd); }
            public void Destroy(IntPtr hwnd) { Calls.Add("destroy " + hwnd); }
            public bool PillAlive(IntPtr pill) { return true; }
            public bool PillVisible(IntPtr pill) { return Visible; }
            public bool OwnerAlive(IntPtr owner) { return OwnersAlive; }
            public void Hide(IntPtr hwnd) { Visible = false; Calls.Add("hide"); }
            public void Layout(IntPtr hwnd, string text, int dpi, int w, int h) { Calls.Add("layout " + dpi + " " + w + "x" + h); }
            public void Anchor(IntPtr pill, IntPtr owner) { Calls.Add("anchor"); }
            /// <summary>
            /// Move marks the pill visible and Hide marks it hidden, so PillVisible reports the
            /// last of the two.
            /// </summary>
            public void Move(IntPtr hwnd, int x, int y, int w, int h) { Visible = true; Calls.Add("move " + x + "," + y + " " + w + "x" + h); }
            public void Region(IntPtr hwnd, int w, int h, int dpi, bool clipped, ScreenBox c)
            {
                Calls.Add(clipped ? "clip " + c.left + "," + c.top + "," + c.right + "," + c.bottom : "region");
            }
            public bool ClipBound(IntPtr owner, out ScreenBox bound) { bound = Bound; return true; }
            public void Invalidate(IntPtr hwnd) { Calls.Add("invalidate"); }
            public bool ClientSize(IntPtr hwnd, out int w, out int h) { Measure(null, Dpi, out w, out h); return true; }
            public int WindowDpi(IntPtr hwnd) { return Dpi; }
        }

        private readonly Ops ops = new Ops();
        private readonly List<string> log = new List<string>();
        private readonly List<IntPtr> forgotten = new List<IntPtr>();
        private readonly PillWindows pills;
        private static readonly IntPtr Owner = new IntPtr(1);
        private static readonly ScreenBox Slide = new ScreenBox(100, 100, 1100, 700);

        public PillTests() { pills = new PillWindows(ops, log.Add, log.Add, forgotten.Add); }

        [Fact]
        public void ThePillSitsInsideTheSlidesTopRightCornerAndIsNotRedoneUnchanged()
        {
            pills.Place(Owner, Slide, "ZalvaTix 2.0 is available");
            // Worked: with the pill 100 wide and the slide's right edge at 1100, x = 1100 - 8 -
            // 100 = 992 and y = 100 + 8 = 108. That is 8 px in from both edges, followed by
            // region, anchor, layout and invalidate in this order.
            Assert.Equal(new[] { "move 992,108 100x20", "region", "anchor", "layout 96 100x20", "invalidate" }, ops.Calls);
            ops.Calls.Clear();
            // The same owner, slide box and text again must cause no call at all.
            pills.Place(Owner, Slide, "ZalvaTix 2.0 is available");
            Assert.Empty(ops.Calls);
            // The first created handle, 101, maps back to its owner.
            Assert.Equal(Owner, pills.OwnerOf(new IntPtr(101)));
        }

        [Fact]
        public void TheBoundClipsThePillOrHidesIt()
        {
            // The pill spans 992 to 1092 and the bound ends at 1050, so it is clipped. The clip is
            // the bound in the pill's own coordinates: -992, -108, 1050 - 992 = 58 and 2000 - 108
            // = 1892.
            ops.Bound = new ScreenBox(0, 0, 1050, 2000);
            pills.Place(Owner, Slide, "x");
            Assert.Contains("clip -992,-108,58,1892", ops.Calls);
            // A bound ending at 900 lies wholly left of the pill, so the last call is a hide.
            ops.Bound = new ScreenBox(0, 0, 900, 2000);
            pills.Place(Owner, Slide, "x");
            Assert.Equal("hide", ops.Calls[ops.Calls.Count - 1]);
        }

        [Fact]
        public void ANewDpiLaysThePillOutAgain()
        {
            pills.Place(Owner, Slide, "x");
            ops.Calls.Clear();
            ops.Dpi = 144;
            pills.Place(Owner, Slide, "x");
            // At 144 DPI the pill is laid out again at its scaled 150x30.
            Assert.Contains("layout 144 150x30", ops.Calls);
        }

        [Fact]
        public void AReasonIsLoggedWhenItChanges()
        {
            pills.Place(Owner, Slide, "x");
            pills.Defer(Owner, "not the normal view");
            pills.Defer(Owner, "not the normal view");
            pills.Defer(Owner, "nothing to offer");
            // The repeated reason is logged once and the new one once, so two lines. Hide is
            // expected only once, because the fake reports the pill hidden after the first.
            Assert.Equal(2, log.Count);
            Assert.Single(ops.Calls.FindAll(c => c == "hide"));
        }

        [Fact]
        public void PillsOfWindowsGoneAreDestroyedAndForgotten()
        {
            var other = new IntPtr(2);
            pills.Place(Owner, Slide, "x");
            pills.Place(other, Slide, "x");
            // Keeping only Owner destroys the other owner's pill, handle 102.
            pills.RetainOnly(new HashSet<IntPtr> { Owner });
            Assert.Contains("destroy 102", ops.Calls);
            ops.OwnersAlive = false;
            // Once the owners report dead, Owner's pill is dropped too, although it is in the keep
            // set. Both owners are passed to the forget callback, other first.
            pills.RetainOnly(new HashSet<IntPtr> { Owner });
            Assert.Equal(new[] { other, Owner }, forgotten);
            Assert.Equal(0, pills.Count);
        }

        [Fact]
        public void ADismissalLastsWhileADeckIsOpenAndEndsOnceEveryWindowNamedItsDeck()
        {
            var d = new PillDismissals();
            IntPtr w1 = new IntPtr(1), w2 = new IntPtr(2);
            d.Saw(w1, 7);
            d.Named(w1, 7);
            d.Named(w1, 0);
            // DeckFor still gives 7 after Named(w1, 0), so the dismissal is recorded for deck 7.
            d.Dismiss(w1, d.DeckFor(w1));
            Assert.True(d.Contains(7));
            // Passing false keeps the dismissal of deck 7 even though w1 is gone and 7 is not in
            // the live set. The forgotten window then gives DeckFor 0.
            d.RetainOnly(new HashSet<IntPtr> { w2 }, new HashSet<long> { 8 }, false);
            Assert.True(d.Contains(7));
            Assert.Equal(0, d.DeckFor(w1));
            // Passing true drops the dismissal of deck 7, which is not among the decks still open.
            d.RetainOnly(new HashSet<IntPtr> { w2 }, new HashSet<long> { 8 }, true);
            Assert.False(d.Contains(7));
        }
    }
}
