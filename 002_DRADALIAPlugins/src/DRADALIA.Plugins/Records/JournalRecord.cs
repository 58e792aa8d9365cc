
namespace DRADALIA.Plugins.Records;

/// <summary>
/// A journal line: the text, and the story flag that unlocks it.
/// </summary>
/// <param name="Id">The line's stable record id.</param>
/// <param name="Flag">The story flag that reveals this line.</param>
/// <param name="Text">The journal text.</param>
public sealed record JournalRecord(RecordId Id, RecordId Flag, string Text);
