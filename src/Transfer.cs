/*
 * Three transfer states passed to download callbacks; DeltaStarted is zero and the default.
 */
namespace ZalvaTix;

internal enum Transfer
{
  DeltaStarted,
  FullStarted,
  Stopped
}
