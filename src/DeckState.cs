using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // One deck, as seen through a document window.
    internal interface IDeckProbe
    {
        // 0 - the deck's identity is not known.
        long DeckId { get; }
        // -1 when it cannot be read.
        int SlideCount { get; }
        // Whether any slide of the deck has a ZalvaTix shape.
        DeckWalk Walk();
    }

    // Which decks have a ZalvaTix shape. A deck is walked once and then again only when
    // its slide count changed, or a while after a walk that had no answer. A slide seen
    // with a marker makes the deck ours at once; the slide that did so, seen without one,
    // has the deck walked again.
    internal sealed class DeckState
    {
        internal const int NO_ANSWER_RETRY_MS = 2000;

        private readonly Func<int> nowMs;
        private readonly Dictionary<long, Deck> byId = new Dictionary<long, Deck>();

        internal DeckState(Func<int> nowMs)
        {
            this.nowMs = nowMs;
        }

        internal bool IsOurs(IDeckProbe probe)
        {
            long id = probe.DeckId;
            // A deck we cannot tell from the others is not kept.
            if (id == 0) return probe.Walk() == DeckWalk.Yes;
            Deck d = Get(id);
            int count = probe.SlideCount;
            if (!d.known || d.rewalk || count != d.slideCount
                || (d.noAnswer && nowMs.Invoke() - d.walkedAt >= NO_ANSWER_RETRY_MS))
            {
                DeckWalk w = probe.Walk();
                d.known = true;
                d.rewalk = false;
                d.slideCount = count;
                d.noAnswer = w == DeckWalk.NoAnswer;
                d.walkedAt = nowMs.Invoke();
                d.ours = w == DeckWalk.Yes;
                d.madeOursBy = 0;
            }
            return d.ours;
        }

        internal void ObserveSlide(IDeckProbe probe, int slideId, SlideLook look)
        {
            long id = probe.DeckId;
            if (id == 0) return;
            Deck d = Get(id);
            if (look == SlideLook.Marker && !d.ours)
            {
                d.ours = true;
                d.madeOursBy = slideId;
                if (!d.known) { d.known = true; d.slideCount = probe.SlideCount; }
            }
            else if (look == SlideLook.NoMarker && d.madeOursBy == slideId)
                d.rewalk = true;
        }

        // Forgets the decks no window shows, but only when every window named its deck.
        internal void RetainOnly(ICollection<long> liveDecks, bool namedThemAll)
        {
            if (!namedThemAll) return;
            List<long> dead = null;
            foreach (long id in byId.Keys)
                if (!liveDecks.Contains(id)) (dead ?? (dead = new List<long>())).Add(id);
            if (dead == null) return;
            foreach (long id in dead) byId.Remove(id);
        }

        private Deck Get(long id)
        {
            Deck d;
            if (!byId.TryGetValue(id, out d)) byId[id] = d = new Deck();
            return d;
        }

        private sealed class Deck
        {
            public bool known;        // walked, or made ours by a slide
            public bool ours;
            public int slideCount;    // at the last walk
            public bool noAnswer;     // the last walk could not say
            public int walkedAt;
            public int madeOursBy;    // the slide that made the deck ours; 0 - a walk did
            public bool rewalk;       // that slide lost its marker
        }
    }
}
