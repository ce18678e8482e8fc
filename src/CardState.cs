/*
 * States the update status card can draw; Checking, Waiting and Preparing run a marquee,
 * Downloading a moving percent.
 */
namespace ZalvaTix;

internal enum CardState
{
  UpToDate,
  Checking,
  Available,
  Waiting,
  Downloading,
  Preparing,
  Downloaded,
  Failed
}
