/*
 * Whether the update pill is drawn whole, clipped to where its owner may be painted, or hidden.
 */
namespace ZalvaTix;

internal enum ClipVerdict
{
  Draw,
  Clip,
  Hide
}
