/*
 * Two resume outcomes; Nothing is zero, so an unset value reads as Nothing.
 */
namespace ZalvaTix;

internal enum ResumeAction
{
  Nothing,
  Restart
}
