/*
 * Immutable record grouping a version's id, name, Sha1 string, ResearchOnly flag and layout.
 */
namespace DRADALIA.Rom;

public sealed record RomVersion(
    RomVersionId Id,
    string Name,
    string Sha1,
    bool ResearchOnly,
    RomLayout Layout);
