namespace ZalvaTix
{
    // What the status card asks of the add-in: what its buttons and its settings link do,
    // and what it shows.
    internal interface ICardHost
    {
        void CheckNow();
        void StartDownload();
        /// <summary>
        /// After a failed check, Retry checks again.
        /// </summary>
        void Retry();
        void CancelDownload();
        void Dismiss();
        void OpenSettings();
        // The update's state, taken in one piece; CardView.Of completes it.
        CardView Snapshot();
    }
}
