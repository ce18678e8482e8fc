namespace ZalvaTix
{
    // What to do with one document window while the editors follow the show to its start slide.
    internal static class ShowSync
    {
        internal static SyncAction Decide(bool normal, int at, int target, bool giveUp)
        {
            if (!normal) return SyncAction.NotOurs;
            if (at == target) return SyncAction.Settled;
            if (giveUp) return SyncAction.GiveUp;
            return SyncAction.Send;
        }
    }
}
