
namespace DRADALIA.Plugins.Records;

/// <summary>
/// A triggered explosion, optionally drawn with its texture.
/// </summary>
public sealed record ExplosionRecord(RecordId Id, RecordId? Texture);
