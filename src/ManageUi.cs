using System;
using System.Diagnostics;
using System.IO;

namespace ZalvaTix
{
    // ---------------------------------------------------------------- manage

    /// The status card, and the ZalvaTix Setup manager when the card asks for it.
    internal static class ManageUi
    {
        /// <summary>
        /// Shows the card on the calling thread and only then, if the card returned true, starts
        /// the Setup manager from the folder one level above the add-in directory.
        /// </summary>
        internal static void Status(ICardHost host)
        {
            if (StatusCard.Show("ZalvaTix", host))
                Open(Path.Combine(Path.GetDirectoryName(Connect.AddinDir), "ZalvaTixSetup.exe"));
        }

        /// Opens a program or a folder as Explorer would; a failure is logged.
        internal static void Open(string path)
        {
            // UseShellExecute lets the same call start a program or open a folder in Explorer; a
            // folder cannot be started as a process without the shell.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception e) { Connect.LogError("manage: could not open " + path + ": " + e.Message); }
        }
    }

    // ---------------------------------------------------------------- update

    /// What the user is being asked to commit to, cached per check: the feed
    /// said how big the update is, so no button may promise "nothing".
    internal sealed class UpdateOffer
    {
        internal string Version;
        internal long Bytes;
        // The package Velopack would fall back to when the small ones cannot be
        // applied. This is what the download costs when the user has to take the
        // alternative.
        internal long FullBytes;
        /// Whether the offer is a delta package rather than the full one.
        internal bool IsDelta;
        /// How many delta packages the offer carries, so the card can say
        /// when a failed small update will cost the full one instead.
        internal int DeltaCount;
        internal object Native;
    }

    /// Counts the package transfers of one download and says when it
    /// starts, when it falls back to the full package, and when everything
    /// that was expected has arrived.
    internal sealed class TransferTally
    {
        private readonly Action<Transfer> emit;
        private int inFlight;
        private int expected;
        private int arrived;
        private bool announced;
        private readonly object gate = new object();

        /// <summary>
        /// A count below one is raised to one, so at least one arrival is needed before Stopped is
        /// emitted.
        /// </summary>
        internal TransferTally(Action<Transfer> emit, int expectedFiles)
        {
            this.emit = emit;
            expected = expectedFiles < 1 ? 1 : expectedFiles;
        }

        internal void Started(bool full)
        {
            bool speak;
            lock (gate)
            {
                // DeltaStarted is emitted only when the first transfer of a stretch begins
                // (inFlight goes from 0 to 1), but FullStarted is emitted on every full start.
                inFlight++;
                if (full)
                {
                    // The full package replaces whatever was still expected.
                    expected = arrived + inFlight;
                    announced = false;
                }
                speak = full || inFlight == 1;
            }
            // The event is raised outside the lock, so a handler that calls back into the tally
            // cannot block on the gate.
            if (speak && emit != null) emit(full ? Transfer.FullStarted : Transfer.DeltaStarted);
        }

        internal void Finished(bool arrivedHere)
        {
            bool done = false;
            lock (gate)
            {
                // A transfer that ends without arriving only leaves the in-flight count and adds
                // nothing toward expected.
                inFlight--;
                if (arrivedHere)
                {
                    arrived++;
                    // announced makes Stopped fire once: arrivals beyond expected do not repeat
                    // it.
                    if (arrived >= expected && !announced)
                    {
                        announced = true;
                        done = true;
                    }
                }
            }
            if (done && emit != null) emit(Transfer.Stopped);
        }
    }
}
