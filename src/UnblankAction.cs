/*
 * Three unblank outcomes; Nothing is zero, so an unset value reads as Nothing.
 */
namespace ZalvaTix;

internal enum UnblankAction
{
  Nothing,
  ReDrive,
  ReShow
}
