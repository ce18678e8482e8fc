namespace ZalvaTix
{
    // PowerPoint COM faults the add-in recognises by their HRESULT.
    internal static class ComFaults
    {
        // The slide-show view the add-in still held is gone.
        internal const int NoSlideShowView = unchecked((int)0x80048240);

        /// <summary>
        /// Only this one HRESULT means the show ended; other COM faults do not.
        /// </summary>
        internal static bool ShowHasGone(int hresult) { return hresult == NoSlideShowView; }
    }
}
