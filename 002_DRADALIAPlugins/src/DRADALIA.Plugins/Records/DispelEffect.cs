namespace DRADALIA.Plugins.Records;

/// <summary>Removes one item from the targeted character.
/// <para>
/// <paramref name="School"/> — the school of magic being
/// dispelled.
/// </para>
/// </summary>
public sealed record DispelEffect(MagicSchool School) : Effect;
