/*
 * Three slide-look results; Marker is zero, so an unset value reads Marker.
 */
namespace ZalvaTix;

internal enum SlideLook
{
  Marker,
  NoMarker,
  NoAnswer
}
