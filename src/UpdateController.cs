/*
 * Keeps the update state behind the status card as it moves from a check, to an offer, to a
 * download, to a version ready to install at exit. Check runs checks through a gate and a loop
 * that is not awaited. StartDownload and CancelDownload start and stop a download task, and that
 * task reports back through callbacks. Each download is tied to its callbacks by its own
 * CancellationTokenSource, and downloading stays set until that task ends, so a start made during
 * a cancel waits for it. Snapshot copies the whole state for the card, and ApplyOnExit passes only
 * the agreed version to the source.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaTix
{
    // The update as the status card shows it, moved on by the card's buttons and the
    // start-up check. Velopack works on other threads, so every change and every
    // snapshot is made under one lock.
    internal sealed class UpdateController : ICardHost
    {
        private const string NOT_INSTALLED = "This copy of ZalvaTix was not installed by its setup, so it cannot update itself.";

        private readonly IUpdateSource source;
        private readonly CheckGate gate = new CheckGate();
        private readonly object sync = new object();
        private readonly string running;
        private readonly string installedAt;

        private CardState state = CardState.UpToDate;
        private UpdateOffer offer;
        private string prepared;           // the version Velopack has ready to install
        private string agreed;             // the version the user agreed to install
        private int percent;
        private bool fullPackage;
        private string failure;
        private bool failureWasCheck;
        private string checkedAt;
        private string notice;
        private CancellationTokenSource downloading;   // until the download's task has ended
        private bool startWhenStopped;     // asked for while a cancelled download was stopping

        internal UpdateController(IUpdateSource source)
        {
            this.source = source;
            // Falls back to the add-in assembly's version when the source reports none.
            running = source.CurrentVersion ?? typeof(UpdateController).Assembly.GetName().Version.ToString();
            // The add-in folder's creation date, as a short local date, is shown as the install
            // date; it is null when the source is not an installation.
            installedAt = source.Available
                ? Directory.GetCreationTime(Connect.AddinDir).ToString("d", CultureInfo.CurrentCulture) : null;
        }

        // One check at a time; one asked for while another runs is run once after it.
        // The start-up check is not forced, the card's is.
        internal void Check(bool force)
        {
            // When Enter fails, a Join that returns true lets this call return without running a
            // check; a Join that returns false sends it round to try Enter again.
            while (!gate.Enter(force))
                if (gate.Join()) return;
            // The loop is not awaited, so Check returns at the loop's first await.
            _ = RunChecks();
        }

        private async Task RunChecks()
        {
            do
            {
                gate.TakeAsked();
                // The loop goes round again only while gate.Exit and then a non-forced Enter both
                // return true.
                await CheckOnce().ConfigureAwait(false);
            } while (gate.Exit() && gate.Enter(false));
        }

        private async Task CheckOnce()
        {
            if (!source.Available) { Fail(true, NOT_INSTALLED); return; }
            // This is set before the await, so a snapshot taken while the feed is read shows
            // Checking.
            lock (sync) state = CardState.Checking;
            try
            {
                UpdateOffer o = await source.CheckAsync().ConfigureAwait(false);
                // This is read outside the lock because it calls into Velopack; an exception here
                // is also caught below as a check failure.
                string ready = source.PreparedVersion;
                lock (sync)
                {
                    offer = o;
                    prepared = ready;
                    failure = null;
                    checkedAt = DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
                    // Downloaded needs all three to match: with 1.2 offered, prepared and agreed,
                    // the card shows Downloaded. If 1.3 is offered instead, or a cancel left
                    // agreed null, the card shows Available.
                    state = o == null ? CardState.UpToDate
                        : o.Version == ready && o.Version == agreed ? CardState.Downloaded : CardState.Available;
                }
                Connect.LogInfo("updates: check ended: "
                    + (o == null ? "up to date" : o.Version + " is available (" + StatusCard.Mb(o.Bytes) + ")"));
            }
            catch (Exception e) { Fail(true, e.Message); }
        }

        private void Fail(bool check, string message)
        {
            lock (sync)
            {
                state = CardState.Failed;
                failure = message;
                failureWasCheck = check;
            }
            Connect.LogWarn("updates: " + (check ? "check" : "download") + " failed: " + message);
        }

        internal bool ApplyOnExit()
        {
            string version;
            // The value is read under the lock and passed on outside it; it is null before any
            // start and after a cancel.
            lock (sync) version = agreed;
            return source.ApplyPreparedOnExit(version);
        }

        public void CheckNow() { Check(true); }

        public void StartDownload()
        {
            lock (sync)
            {
                // Without an offer there is nothing to agree to, so the call does nothing.
                if (offer == null) return;
                agreed = offer.Version;
                notice = null;
                // A cancelled download still stopping is let finish first.
                if (downloading != null) { state = CardState.Waiting; startWhenStopped = true; return; }
                // Otherwise the download starts at once, still under the lock.
                BeginDownload();
            }
        }

        // Under the lock.
        private void BeginDownload()
        {
            // Each download gets its own token source. Progress and Transferring compare it with
            // downloading, so callbacks from an earlier, cancelled download change nothing.
            var cts = new CancellationTokenSource();
            // The offer is captured so that a check replacing it meanwhile does not change what
            // this download fetches or is compared against.
            UpdateOffer o = offer;
            downloading = cts;
            state = CardState.Downloading;
            percent = 0;
            fullPackage = false;
            failure = null;
            Connect.LogInfo("updates: downloading " + o.Version);
            // Download runs on the thread pool, and its own lock waits until the caller of
            // BeginDownload leaves the lock.
            _ = Task.Run(() => Download(o, cts));
        }

        private async Task Download(UpdateOffer o, CancellationTokenSource cts)
        {
            // Any exception, cancellation included, is kept as a message rather than thrown, so
            // the state below is always settled.
            string error = null;
            try
            {
                await source.DownloadAsync(o, p => Progress(cts, p), t => Transferring(cts, t), cts.Token).ConfigureAwait(false);
            }
            catch (Exception e) { error = e.Message; }
            // This is read after every outcome, so the prepared version on the card is current.
            string ready = source.PreparedVersion;
            bool failed = false;
            lock (sync)
            {
                // The field is cleared here rather than at cancel; that is how StartDownload knows
                // a cancelled task is still stopping.
                downloading = null;
                prepared = ready;
                // A start asked for during the cancel begins now with the current offer, and this
                // task's own outcome is neither logged nor shown.
                if (startWhenStopped) { startWhenStopped = false; BeginDownload(); return; }
                // A cancelled download left the card where the cancel put it.
                if (cts.IsCancellationRequested) return;
                // Success needs no error and a prepared version equal to the one fetched. A clean
                // end that leaves 1.1 prepared when 1.2 was fetched counts as failed.
                if (error == null && ready == o.Version) state = CardState.Downloaded;
                else failed = true;
            }
            if (failed) Fail(false, error ?? "The download ended, but no update is ready to install.");
            else Connect.LogInfo("updates: " + o.Version + " is ready to install when PowerPoint closes");
        }

        private void Progress(CancellationTokenSource cts, int p)
        {
            // Values from a replaced or cancelled download are dropped, so they cannot overwrite
            // the current download's percent.
            lock (sync) if (downloading == cts && !cts.IsCancellationRequested) percent = p;
        }

        private void Transferring(CancellationTokenSource cts, Transfer t)
        {
            lock (sync)
            {
                if (downloading != cts || cts.IsCancellationRequested) return;
                // FullStarted marks the card as fetching the full package, and Stopped moves it to
                // Preparing.
                if (t == Transfer.FullStarted) { state = CardState.Downloading; fullPackage = true; }
                else if (t == Transfer.Stopped) state = CardState.Preparing;
            }
        }

        // Whatever is still on its way, nothing is installed.
        public void CancelDownload()
        {
            lock (sync)
            {
                // The notice is given only once preparing had begun, and it names the version that
                // will now not be installed.
                if (state == CardState.Preparing) notice = agreed + " will not be installed when PowerPoint closes.";
                agreed = null;
                startWhenStopped = false;
                // This only asks the task to stop; downloading stays set until Download ends and
                // clears it.
                if (downloading != null) downloading.Cancel();
                // The card goes back at once, not when the task ends.
                state = offer != null ? CardState.Available : CardState.UpToDate;
            }
            Connect.LogInfo("updates: download cancelled, nothing will be installed");
        }

        public void Retry()
        {
            bool check;
            lock (sync) check = failureWasCheck;
            // Retry repeats whatever failed: a forced check, or a download of the current offer.
            if (check) CheckNow();
            else StartDownload();
        }

        public void Dismiss()
        {
            lock (sync)
            {
                failure = null;
                // failureWasCheck keeps its value; only the message and the state are reset.
                state = offer != null ? CardState.Available : CardState.UpToDate;
            }
        }

        public void OpenSettings() { ManageUi.Open(Connect.SettingsDir); }

        public CardView Snapshot()
        {
            // The snapshot is built under the lock, so the card sees every field from one moment.
            lock (sync)
                return new CardView
                {
                    State = state,
                    OfferedVersion = offer?.Version,
                    OfferedBytes = offer != null ? offer.Bytes : 0,
                    FullBytes = offer != null ? offer.FullBytes : 0,
                    OfferedDeltaCount = offer != null ? offer.DeltaCount : 0,
                    OfferAlreadyDownloaded = offer != null && offer.Version == prepared,
                    StagedVersion = prepared,
                    Percent = percent,
                    DownloadingFullPackage = fullPackage,
                    Failure = failure,
                    FailureWasCheck = failureWasCheck,
                    CheckedAtLocal = checkedAt,
                    RunningVersion = running,
                    InstalledAtLocal = installedAt,
                    Notice = notice,
                };
        }
    }
}
