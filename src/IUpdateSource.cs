/*
 * Contract for an update source: it reports availability and versions, checks for an offer,
 * downloads it with progress, transfer-state and cancellation callbacks, and applies a prepared
 * update on exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvaTix;

internal interface IUpdateSource
{
  bool Available { get; }
  string CurrentVersion { get; }
  string PreparedVersion { get; }

  Task<UpdateOffer> CheckAsync();
  Task DownloadAsync(UpdateOffer offer,Action<int> progress,Action<Transfer> transferring,CancellationToken token);
  bool ApplyPreparedOnExit(string agreed);
}
