using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// The multi-flycam title tour. Each <see cref="TitleFlycam"/>
/// names a scene + camera animation + duration + 2D origin shift.
/// </summary>
public sealed record TitleRecord(
    RecordId Id,
    IReadOnlyList<TitleFlycam> Flycams);

/// <summary>
/// One segment of the title tour. <see cref="NeedsExpansionPak"/> defaults to false.
/// </summary>
public sealed record TitleFlycam(
    RecordId Scene,
    RecordId Animation,
    int Length,
    int Row,
    int Column,
    int OriginRow,
    int OriginColumn,
    bool NeedsExpansionPak = false);
