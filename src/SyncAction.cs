/*
 * Four sync outcomes; Send is zero, so an unset field reads as Send.
 */
namespace ZalvaTix;

internal enum SyncAction
{
  Send,
  Settled,
  NotOurs,
  GiveUp
}
