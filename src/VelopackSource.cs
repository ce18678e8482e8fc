/*
 * Adapts Velopack's UpdateManager to the add-in's update source: it checks the feed, downloads
 * through a wrapper that counts each package transfer, and schedules the prepared update for after
 * PowerPoint exits. The feed is a web source for an absolute http or https address and a folder
 * otherwise. Before each download, DownloadAsync gives the wrapper a fresh tally and says whether
 * deltas are expected. The wrapper reads both for every package it fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace ZalvaTix
{
    // The updates Velopack finds for this installation in the feed, a URL or a folder.
    // The add-in runs inside PowerPoint's process, so the installation is found from the
    // add-in's own folder, not from POWERPNT.EXE's.
    internal sealed class VelopackSource : IUpdateSource
    {
        private readonly UpdateManager manager;
        private readonly CountingSource feed;

        /// <summary>
        /// Builds Velopack's default locator around AddinProcess, so the add-in assembly stands in
        /// for the running program.
        /// </summary>
        internal VelopackSource(string feedUrlOrFolder)
            : this(feedUrlOrFolder, VelopackLocator.CreateDefaultForPlatform(new AddinProcess()))
        {
        }

        internal VelopackSource(string feedUrlOrFolder, IVelopackLocator locator)
        {
            Uri uri;
            // A drive path parses as an absolute file URI, and a relative path does not parse at
            // all; both go to SimpleFileSource.
            bool web = Uri.TryCreate(feedUrlOrFolder, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
            feed = new CountingSource(web ? new SimpleWebSource(feedUrlOrFolder)
                : new SimpleFileSource(new DirectoryInfo(feedUrlOrFolder)));
            manager = new UpdateManager(feed, null, locator);
        }

        public bool Available { get { return manager.IsInstalled; } }

        public string CurrentVersion { get { return manager.CurrentVersion?.ToString(); } }

        public string PreparedVersion { get { return manager.UpdatePendingRestart?.Version?.ToString(); } }

        public async Task<UpdateOffer> CheckAsync()
        {
            // The check runs on the thread pool, off the caller's thread; a null result means
            // there is no newer release.
            UpdateInfo info = await Task.Run(() => manager.CheckForUpdatesAsync()).ConfigureAwait(false);
            if (info == null) return null;
            VelopackAsset[] deltas = info.DeltasToTarget;
            long full = info.TargetFullRelease.Size;
            // Bytes is what will be fetched: deltas of 3 MB and 2 MB give 5 MB, while FullBytes
            // keeps the full package's size. Native holds Velopack's UpdateInfo for DownloadAsync
            // to cast back.
            return new UpdateOffer
            {
                Version = info.TargetFullRelease.Version.ToString(),
                IsDelta = deltas.Length > 0,
                DeltaCount = deltas.Length,
                Bytes = deltas.Length > 0 ? deltas.Sum(d => d.Size) : full,
                FullBytes = full,
                Native = info,
            };
        }

        public Task DownloadAsync(UpdateOffer offer, Action<int> progress, Action<Transfer> transferring, CancellationToken token)
        {
            // The tally expects one transfer per delta, or one for the full package. The wrapper
            // is shared, so each download replaces the previous tally.
            feed.Tally = new TransferTally(transferring, offer.IsDelta ? offer.DeltaCount : 1);
            feed.Delta = offer.IsDelta;
            // The token also goes to Task.Run, so a download cancelled before it starts never
            // reaches Velopack.
            return Task.Run(() => manager.DownloadUpdatesAsync((UpdateInfo)offer.Native, progress, token), token);
        }

        // Velopack applies the prepared update once PowerPoint has exited, silently and
        // without starting it again; only the version the user agreed to.
        public bool ApplyPreparedOnExit(string agreed)
        {
            VelopackAsset prepared = manager.UpdatePendingRestart;
            // Nothing is scheduled unless a version was agreed and exactly that version is
            // prepared: with 1.2 agreed and 1.3 prepared, the method returns false.
            if (agreed == null || prepared == null || prepared.Version.ToString() != agreed) return false;
            manager.WaitExitThenApplyUpdates(prepared, silent: true, restart: false);
            return true;
        }

        // The feed, with every package transfer counted: the deltas, or the full package
        // that replaces them when they cannot be used.
        private sealed class CountingSource : Velopack.Sources.IUpdateSource
        {
            private readonly Velopack.Sources.IUpdateSource inner;
            /// <summary>
            /// Both fields are set by DownloadAsync before each download.
            /// </summary>
            internal TransferTally Tally;
            internal bool Delta;

            internal CountingSource(Velopack.Sources.IUpdateSource inner) { this.inner = inner; }

            public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel,
                Guid? stagingId, VelopackAsset latestLocalRelease)
            {
                return inner.GetReleaseFeed(logger, appId, channel, stagingId, latestLocalRelease);
            }

            public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset entry, string localFile,
                Action<int> progress, CancellationToken token)
            {
                // The tally is read once, so this transfer's start and end go to the same tally
                // even if a new download replaces it.
                TransferTally tally = Tally;
                // This is true only when deltas were offered but the full package is being
                // fetched.
                tally.Started(Delta && entry.Type == VelopackAssetType.Full);
                // Finished is reported in every case, with false on failure or cancellation, and
                // the exception still reaches Velopack.
                bool arrived = false;
                try
                {
                    await inner.DownloadReleaseEntry(logger, entry, localFile, progress, token).ConfigureAwait(false);
                    arrived = true;
                }
                finally { tally.Finished(arrived); }
            }
        }

        // PowerPoint's process, with the add-in's assembly as the program Velopack installed.
        private sealed class AddinProcess : IProcessImpl
        {
            private readonly DefaultProcessImpl process = new DefaultProcessImpl(NullVelopackLogger.Instance);

            /// <summary>
            /// Velopack locates the installation from this path, so it finds the add-in's folder
            /// rather than PowerPoint's.
            /// </summary>
            public string GetCurrentProcessPath() { return typeof(AddinProcess).Assembly.Location; }

            /// <summary>
            /// The remaining members pass through to Velopack's default implementation, which is
            /// given the null logger.
            /// </summary>
            public uint GetCurrentProcessId() { return process.GetCurrentProcessId(); }

            public void StartProcess(string exePath, IEnumerable<string> args, string workDir, bool showWindow)
            {
                process.StartProcess(exePath, args, workDir, showWindow);
            }

            public void Exit(int exitCode) { process.Exit(exitCode); }
        }
    }
}
