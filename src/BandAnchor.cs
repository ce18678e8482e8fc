namespace ZalvaTix
{
    // Which window a provisional takeover borrows its map from: the window itself when
    // there is one and it is not the topmost, otherwise the top of the band.
    internal static class BandAnchor
    {
        internal static AnchorStep Consider(bool haveWindow, bool isTopmost)
        {
            if (!haveWindow) return AnchorStep.UseTopOfBand;
            // The topmost window never lends its own map; the top of the band is used instead.
            if (isTopmost) return AnchorStep.UseTopOfBand;
            return AnchorStep.UseThisWindow;
        }
    }
}
