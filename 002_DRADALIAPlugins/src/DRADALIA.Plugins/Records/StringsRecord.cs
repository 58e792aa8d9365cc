using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A table of strings. <paramref name="Name"/> mirrors the filename stem;
/// <paramref name="Lines"/> is one entry per string ID, in index order.
/// </summary>
public sealed record StringsRecord(
    RecordId Id,
    string Name,
    IReadOnlyList<string> Lines);
