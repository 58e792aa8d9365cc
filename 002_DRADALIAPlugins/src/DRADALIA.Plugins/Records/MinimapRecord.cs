using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Represents a complete minimap payload.
/// </summary>
/// <param name="Id">The minimap identifier.</param>
/// <param name="MapSet">The map-set identifier.</param>
/// <param name="Sections">The section entries.</param>
/// <param name="Rules">The rule entries.</param>
public sealed record MinimapRecord(RecordId Id, RecordId MapSet, IReadOnlyList<MinimapSection> Sections, IReadOnlyList<MinimapRule> Rules);

/// <summary>
/// Represents one minimap section.
/// </summary>
/// <param name="Row">The section row.</param>
/// <param name="Column">The section column.</param>
/// <param name="Group">The grouping value.</param>
/// <param name="Image">The image resource identifier.</param>
/// <param name="X">The image X offset.</param>
/// <param name="Y">The image Y offset.</param>
/// <param name="Seen">Whether the section starts as seen.</param>
public sealed record MinimapSection(int Row, int Column, int Group, RecordId Image, int X, int Y, bool Seen = false);

/// <summary>
/// Represents one minimap reveal rule.
/// </summary>
/// <param name="Row">The rule row.</param>
/// <param name="Column">The rule column.</param>
/// <param name="Section">The target section, if any.</param>
/// <param name="Flag">The target flag, if any.</param>
/// <param name="Bounds">The optional section coordinate bounds.</param>
public sealed record MinimapRule(int Row, int Column, int? Section, RecordId? Flag = null, IReadOnlyList<MinimapBound>? Bounds = null);
