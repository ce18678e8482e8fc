/*
 * Four slide-area states; OnScreen is zero, the value default(SlideArea) yields.
 */
namespace ZalvaTix;

internal enum SlideArea
{
  OnScreen,
  Hidden,
  Unreadable,
  NotAnEditor
}
