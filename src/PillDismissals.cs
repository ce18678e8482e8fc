using System;
using System.Collections.Generic;

namespace ZalvaTix
{
    // The decks whose update pill was dismissed with its ✕, for as long as a window shows
    // them, and the deck each window last named.
    internal sealed class PillDismissals
    {
        private readonly HashSet<long> dismissed = new HashSet<long>();
        // 0 - seen, but it has named no deck yet.
        private readonly Dictionary<IntPtr, long> deckOf = new Dictionary<IntPtr, long>();

        internal void Saw(IntPtr owner, long deckId)
        {
            if (!deckOf.ContainsKey(owner)) deckOf[owner] = 0;
        }

        // DeckId 0 names nothing, and the window keeps the deck it named before.
        internal void Named(IntPtr owner, long deckId)
        {
            if (deckId != 0) deckOf[owner] = deckId;
        }

        internal void Dismiss(IntPtr owner, long deckId)
        {
            dismissed.Add(deckId);
        }

        internal bool Contains(long deckId)
        {
            return dismissed.Contains(deckId);
        }

        internal long DeckFor(IntPtr owner)
        {
            long id;
            return deckOf.TryGetValue(owner, out id) ? id : 0;
        }

        internal void Forget(IntPtr owner)
        {
            deckOf.Remove(owner);
        }

        // Drops the windows that are gone and, only when every window named its deck, the
        // dismissals of the decks no window shows: opened again, the deck has its pill back.
        internal void RetainOnly(ICollection<IntPtr> live, ICollection<long> liveDecks, bool namedThemAll)
        {
            var gone = new List<IntPtr>();
            foreach (IntPtr o in deckOf.Keys) if (!live.Contains(o)) gone.Add(o);
            foreach (IntPtr o in gone) deckOf.Remove(o);
            if (namedThemAll) dismissed.RemoveWhere(d => !liveDecks.Contains(d));
        }
    }
}
