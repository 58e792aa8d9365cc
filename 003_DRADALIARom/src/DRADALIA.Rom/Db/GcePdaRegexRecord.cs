/*
 * Immutable regex entry: a required pattern with optional scope, keyword and modifier.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

public sealed record GcePdaRegexRecord(ItemId Id, string Pattern, string? IdentifierScope, string? Keyword, int? Modifier)
{
  /// <summary>
  /// True only for a non-blank scope containing a comma or hyphen, e.g. "a,b" or "1-4"; "abc" gives
  /// false.
  /// </summary>
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "We have to go with char[] for maximum compat")]
  public bool HasStructuredIdentifier => !string.IsNullOrWhiteSpace(IdentifierScope) && IdentifierScope.IndexOfAny([',', '-']) >= 0;
}
