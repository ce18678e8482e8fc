using System;

namespace ZalvaTix
{
    // What the status card draws from: one snapshot, so an open card never mixes two
    // moments of an update that runs on other threads.
    internal sealed class CardView
    {
        internal CardState State;
        internal string OfferedVersion;
        internal long OfferedBytes;
        internal long FullBytes;
        internal int OfferedDeltaCount;
        internal bool OfferAlreadyDownloaded;
        internal string StagedVersion;
        internal int Percent;
        internal bool DownloadingFullPackage;
        internal string Failure;
        internal bool FailureWasCheck;
        internal string CheckedAtLocal;
        internal string RunningVersion;
        internal string InstalledAtLocal;
        internal string StaleConfigFooter;
        internal string Notice;
        internal string Diagnostics;

        internal static CardView Of(ICardHost host)
        {
            CardView v = host.Snapshot();
            // Never a state whose headline needs a version the snapshot does not have.
            if (StatusCard.CannotBeDrawnWithoutAVersion(v.State, v.StagedVersion) && string.IsNullOrEmpty(v.OfferedVersion))
                v.State = CardState.UpToDate;
            v.StaleConfigFooter = Connect.StaleConfigFooter;
            v.Diagnostics = StatusCard.Identity(v) + "\nSettings: " + Connect.SettingsFile
                + "\nLog: " + Connect.LogFile + "\nUpdate feed: " + Connect.Feed;
            return v;
        }

        // A version on offer, or settings to look at.
        internal bool WantsAttention()
        {
            return StatusCard.WantsAttention(State == CardState.Available ? OfferedVersion : null, StaleConfigFooter != null);
        }

        internal IntPtr MainIcon()
        {
            return BrandIcon.Get(Connect.AddinDir, 32, WantsAttention());
        }
    }
}
