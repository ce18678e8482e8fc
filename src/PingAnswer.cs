/*
 * Three ping outcomes; an unset value reads as Ours, the zero member.
 */
namespace ZalvaTix;

internal enum PingAnswer
{
  Ours,
  Foreign,
  NoAnswer
}
