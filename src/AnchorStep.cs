/*
 * Declares AnchorStep, a choice between using this window and using the top of a band.
 */
namespace ZalvaTix;

internal enum AnchorStep
{
  UseThisWindow,
  UseTopOfBand
}
