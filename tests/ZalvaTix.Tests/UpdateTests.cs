/*
 * Tests the update card and the controller behind it. The card tests pass fixed CardViews through
 * StatusCard's headline, buttons, labels and size wording. The controller tests build a Velopack
 * feed folder and an installed 1.0.0 in a scratch directory, then check, download, cancel, retry
 * and apply on exit. Because that work finishes in the background, they poll Snapshot with
 * Scratch.WaitFor until the expected state appears. Smaller tests cover CheckGate, TransferTally,
 * icon picking and which frames the card switches off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Velopack.Locators;
using Xunit;

namespace ZalvaTix.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The footer expected when the settings file lacks update-feed.
        /// </summary>
        private const string STALE = "Your zalvatix.conf has no update-feed. Copy what you want from zalvatix.conf-dist beside it.";

        private sealed class StillHost : ICardHost
        {
            public CardView View;
            public void CheckNow() { }
            public void StartDownload() { }
            public void Retry() { }
            public void CancelDownload() { }
            public void Dismiss() { }
            public void OpenSettings() { }
            public CardView Snapshot() { return View; }
        }

        [Theory]
        [InlineData("UpToDate", "ZalvaTix is up to date", new[] { StatusCard.ID_CHECK, StatusCard.ID_MANAGE })]
        [InlineData("Checking", "Checking for updates...", new int[0])]
        [InlineData("Available", "Update available: 2.0.0", new[] { StatusCard.ID_DOWNLOAD, StatusCard.ID_MANAGE })]
        [InlineData("Waiting", "Waiting to download 2.0.0...", new[] { StatusCard.ID_CANCEL_DL })]
        [InlineData("Downloading", "Downloading 2.0.0...", new[] { StatusCard.ID_CANCEL_DL })]
        [InlineData("Preparing", "Preparing 2.0.0...", new[] { StatusCard.ID_ABANDON })]
        [InlineData("Downloaded", "2.0.0 is ready to install", new[] { StatusCard.ID_MANAGE })]
        [InlineData("Failed", "Could not download the update", new[] { StatusCard.ID_RETRY, StatusCard.ID_DISMISS })]
        public void TheCardWordsEachState(string state, string headline, int[] buttons)
        {
            // The static footer is set only while CardView.Of builds the view and is cleared right
            // after, so it cannot reach other tests.
            Connect.StaleConfigFooter = STALE;
            var host = new StillHost { View = new CardView { State = Enum.Parse<CardState>(state), OfferedVersion = "2.0.0", Percent = 40 } };
            CardView v = CardView.Of(host);
            Connect.StaleConfigFooter = null;
            Assert.StartsWith(headline, StatusCard.Headline(v));
            Assert.Equal(buttons, StatusCard.ButtonsFor(v.State));
            // The settings folder link is expected in every state's content except Downloading.
            Assert.Equal(state != "Downloading", StatusCard.Content(v).Contains("<a href=\"settings\">Open the settings folder</a>"));
        }

        [Fact]
        public void AStateWithoutItsVersionIsDrawnAsUpToDate()
        {
            // Available without an offered version must be drawn as UpToDate.
            var host = new StillHost { View = new CardView { State = CardState.Available } };
            Assert.Equal(CardState.UpToDate, CardView.Of(host).State);
        }

        [Fact]
        public void TheDownloadButtonSaysWhatItCosts()
        {
            // Two deltas of 300 KB with a 3 MB full package show both sizes. Going past
            // MaxDeltasBeforeFallback leaves only the full size, and an offer already downloaded
            // is worded as Install.
            var v = new CardView { OfferedVersion = "2.0.0", OfferedBytes = 300 * 1024, FullBytes = 3 * 1024 * 1024, OfferedDeltaCount = 2 };
            Assert.Contains("300 KB in the usual case, up to 3.0 MB", StatusCard.Label(StatusCard.ID_DOWNLOAD, v));
            v.OfferedDeltaCount = StatusCard.MaxDeltasBeforeFallback + 1;
            Assert.Contains("\n3.0 MB. Installs", StatusCard.Label(StatusCard.ID_DOWNLOAD, v));
            v.OfferAlreadyDownloaded = true;
            Assert.StartsWith("Install 2.0.0\nIt is already downloaded", StatusCard.Label(StatusCard.ID_DOWNLOAD, v));
        }

        [Fact]
        public void CostsAndSizes()
        {
            // Ten deltas still cost the offered 100, but eleven fall back to the full 900. Nothing
            // smaller is promised when the offer equals the full size or the deltas are too many.
            Assert.Equal(100, StatusCard.WillCost(100, 900, 10));
            Assert.Equal(900, StatusCard.WillCost(100, 900, 11));
            Assert.True(StatusCard.PromisesSomethingSmaller(100, 900, 3));
            Assert.False(StatusCard.PromisesSomethingSmaller(900, 900, 0));
            Assert.False(StatusCard.PromisesSomethingSmaller(100, 900, 11));
            // Zero bytes reads as unknown, 100 bytes rounds up to 1 KB, and 3 × 512 × 1024 =
            // 1,572,864 bytes prints as 1.5 MB.
            Assert.Equal("size unknown", StatusCard.Mb(0));
            Assert.Equal("1 KB", StatusCard.Mb(100));
            Assert.Equal("1.5 MB", StatusCard.Mb(3 * 512 * 1024));
        }

        // A Velopack feed folder with one full package, and an installation of 1.0.0 whose
        // Update program records how it was started.
        private static UpdateController Installed(out string root, string feedText = null)
        {
            root = Scratch.Dir();
            string feed = Path.Combine(root, "feed");
            Directory.CreateDirectory(feed);
            Directory.CreateDirectory(Path.Combine(root, "packages"));
            // The package holds a nuspec naming id 2.0.0 on the linux channel, plus 300000 zero
            // bytes stored without compression, so the file has a real length to compare against
            // OfferedBytes.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(feed, "ZalvaTix-2.0.0-full.nupkg"), ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("ZalvaTix.nuspec").Open()))
                    w.Write("<package><metadata><id>ZalvaTix</id><version>2.0.0</version><channel>linux</channel></metadata></package>");
                using (Stream s = zip.CreateEntry("lib/ZalvaTix.dll", CompressionLevel.NoCompression).Open()) s.Write(new byte[300000]);
            }
            // Given text replaces the feed's releases index; "not a feed" makes the check fail.
            if (feedText != null) File.WriteAllText(Path.Combine(feed, "releases.linux.json"), feedText);
            string update = Path.Combine(root, "Update");
            // The Update program is a shell script that writes its arguments to "applied" beside
            // it. It must be executable, so this setup needs a Unix file system.
            File.WriteAllText(update, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/applied\"\n");
            File.SetUnixFileMode(update, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The locator reports version 1.0.0 with the packages folder, the root and the script
            // as its Update program.
            var locator = new TestVelopackLocator("ZalvaTix", "1.0.0", Path.Combine(root, "packages"), null, root, update);
            return new UpdateController(new VelopackSource(feed, locator));
        }

        [Fact]
        public void ACheckOffersTheNewerReleaseAndItsDownloadIsInstalledOnExit()
        {
            string root;
            UpdateController c = Installed(out root);
            c.Check(false);
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Available);
            CardView v = c.Snapshot();
            Assert.Equal("2.0.0", v.OfferedVersion);
            // The offered size must be the package file's length.
            Assert.Equal(new FileInfo(Path.Combine(root, "feed", "ZalvaTix-2.0.0-full.nupkg")).Length, v.OfferedBytes);

            // StatusCard.host is static, so it must point at this controller before the button
            // handler is called.
            StatusCard.host = c;
            Assert.Equal(1, StatusCard.OnButton(StatusCard.ID_DOWNLOAD));
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Downloaded);
            Assert.Equal("2.0.0", c.Snapshot().StagedVersion);
            Assert.True(c.ApplyOnExit());
            Scratch.WaitFor(() => File.Exists(Path.Combine(root, "applied")));
            // Applying on exit runs the script, and its recorded arguments must begin with a
            // silent apply of a package.
            Assert.StartsWith("--silent apply --package", File.ReadAllText(Path.Combine(root, "applied")));
        }

        [Fact]
        public void ACancelledDownloadInstallsNothingAndCanBeStartedAgain()
        {
            string root;
            UpdateController c = Installed(out root);
            c.Check(true);
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Available);
            c.StartDownload();
            // A cancel right after the start returns to Available with nothing staged, so
            // ApplyOnExit is false and a second start still completes.
            c.CancelDownload();
            Assert.Equal(CardState.Available, c.Snapshot().State);
            Assert.False(c.ApplyOnExit());
            c.StartDownload();
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Downloaded);
        }

        [Fact]
        public void ACheckThatThrowsEndsFailedAndRetryChecksAgain()
        {
            string root;
            UpdateController c = Installed(out root, "not a feed");
            c.Check(false);
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Failed);
            Assert.True(c.Snapshot().FailureWasCheck);
            // FailureWasCheck marks a failed check, and Retry is expected to check again. With the
            // bad index deleted, the package is found.
            File.Delete(Path.Combine(root, "feed", "releases.linux.json"));
            c.Retry();
            Scratch.WaitFor(() => c.Snapshot().State == CardState.Available);
        }

        private sealed class SlowFeed : IUpdateSource
        {
            /// <summary>
            /// A check does not complete until the test completes Answer. Checks counts calls, and
            /// download is not supported.
            /// </summary>
            public TaskCompletionSource<UpdateOffer> Answer = new TaskCompletionSource<UpdateOffer>();
            public int Checks;
            public bool Available { get { return true; } }
            public string CurrentVersion { get { return "1.0.0"; } }
            public string PreparedVersion { get { return null; } }
            public Task<UpdateOffer> CheckAsync() { Checks++; return Answer.Task; }
            public Task DownloadAsync(UpdateOffer o, Action<int> p, Action<Transfer> t, CancellationToken c) { throw new NotSupportedException(); }
            public bool ApplyPreparedOnExit(string agreed) { return false; }
        }

        [Fact]
        public void ChecksAskedForWhileOneRunsRunOnceAfterIt()
        {
            var feed = new SlowFeed();
            var c = new UpdateController(feed);
            c.Check(false);
            // The two CheckNow calls arrive while the first check is still pending, so only one
            // check has run.
            c.CheckNow();
            c.CheckNow();
            Assert.Equal(1, feed.Checks);
            TaskCompletionSource<UpdateOffer> first = feed.Answer;
            // A new Answer is put in place before the first completes, so the repeated check gets
            // its own completed task. Both return null, which ends in UpToDate after exactly two
            // checks.
            feed.Answer = new TaskCompletionSource<UpdateOffer>();
            first.SetResult(null);
            feed.Answer.SetResult(null);
            Scratch.WaitFor(() => c.Snapshot().State == CardState.UpToDate);
            Assert.Equal(2, feed.Checks);
        }

        [Fact]
        public void CheckGateRepeatsOnceForWhoeverJoined()
        {
            var g = new CheckGate();
            // Enter admits only the first caller. After a Join, Exit returns true once and a later
            // Join returns false. A new Enter(true) is admitted; TakeAsked reports that asked flag
            // and clears it, and its Exit owes no repeat.
            Assert.True(g.Enter(false));
            Assert.False(g.Enter(true));
            Assert.True(g.Join());
            Assert.True(g.Exit());
            Assert.False(g.Join());
            Assert.True(g.Enter(true));
            Assert.True(g.TakeAsked());
            Assert.False(g.Asked);
            Assert.False(g.Exit());
        }

        [Fact]
        public void TransferTallyStopsOnceAndRecountsForTheFullPackage()
        {
            var seen = new List<Transfer>();
            var t = new TransferTally(seen.Add, 2);
            // Two delta starts report DeltaStarted once, and two good finishes report Stopped
            // once.
            t.Started(false); t.Started(false); t.Finished(true); t.Finished(true);
            Assert.Equal(new[] { Transfer.DeltaStarted, Transfer.Stopped }, seen);

            seen.Clear();
            t = new TransferTally(seen.Add, 2);
            // A failed delta followed by a full start reports FullStarted and then a single
            // Stopped.
            t.Started(false); t.Finished(false); t.Started(true); t.Finished(true);
            Assert.Equal(new[] { Transfer.DeltaStarted, Transfer.FullStarted, Transfer.Stopped }, seen);
        }

        [Fact]
        public void BrandIconPicksTheNearestSizeOrThePlainMark()
        {
            string dir = Scratch.Dir();
            // The files are empty because only their names are read.
            foreach (string f in new[] { "icon-16.png", "icon-32.png", "icon-badge-48.png" }) File.WriteAllText(Path.Combine(dir, f), "");
            // 24 is equally far from 16 and 32, and the larger is expected.
            Assert.Equal(Path.Combine(dir, "icon-32.png"), BrandIcon.Pick(dir, 24, false));
            Assert.Equal(Path.Combine(dir, "icon-badge-48.png"), BrandIcon.Pick(dir, 32, true));
            // Without the 48 badge icon, the plain 32 is the fallback; an empty folder gives null.
            File.Delete(Path.Combine(dir, "icon-badge-48.png"));
            Assert.Equal(Path.Combine(dir, "icon-32.png"), BrandIcon.Pick(dir, 32, true));
            Assert.Null(BrandIcon.Pick(Scratch.Dir(), 32, false));
        }

        [Fact]
        public void CardModalitySwitchesOffTheOtherEnabledFrames()
        {
            var off = new List<IntPtr>();
            var frames = new List<IntPtr> { new IntPtr(1), new IntPtr(2), new IntPtr(3), IntPtr.Zero };
            // Frame 1 is the one passed separately, frame 3 is already disabled and the zero
            // handle is skipped, so only frame 2 is switched off.
            CardModality.Choose(frames, new List<bool> { true, true, false, true }, new IntPtr(1), off);
            Assert.Equal(new[] { new IntPtr(2) }, off);
        }
    }
}
