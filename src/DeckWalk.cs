/*
 * A deck walk's answer on ZalvaTix shapes; after NoAnswer, DeckState walks the deck again once
 * 2000 ms have passed.
 */
namespace ZalvaTix;

internal enum DeckWalk
{
  Yes,
  No,
  NoAnswer
}
