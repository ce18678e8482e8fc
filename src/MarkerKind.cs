/*
 * Six marker categories; Empty is first, so it is zero and the default value.
 */
namespace ZalvaTix;

internal enum MarkerKind
{
  Empty,
  Info,
  Installed,
  Link,
  Blocked,
  Malformed
}
