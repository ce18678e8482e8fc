namespace ZalvaTix
{
    // How the status card treats a state.
    internal static class Card
    {
        // No number to show: the progress bar runs as a marquee.
        internal static bool IsIndeterminate(CardState s)
        {
            return s == CardState.Checking || s == CardState.Waiting || s == CardState.Preparing;
        }

        // The content changes on every tick (the percent moves), so it carries no link.
        internal static bool TextTicks(CardState s)
        {
            return s == CardState.Downloading;
        }
    }
}
