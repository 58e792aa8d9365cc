namespace DRADALIA.Editor;

using DRADALIA.Core;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

/// <summary>
/// The characters an editor screen shows: a member built from roster data, or
/// a copy of the editor game's party, or a sample party when no game plays.
/// </summary>
public static class EditorCharacters
{
    /// <summary>The rules, or null where the plugins lack a stat schema.</summary>
    public static CharacterRules? Rules(PluginSet plugins)
    {
        // Only these two exception types turn into null; any other failure while building the
        // rules still reaches the caller.
        try
        {
            return CharacterRules.From(plugins);
        }
        catch (Exception thrown) when (thrown is KeyNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The item catalog, or null where the plugins have none.</summary>
    public static ItemCatalog? Items(PluginSet plugins)
    {
        // As with the rules, only these two exception types yield null.
        try
        {
            return ItemCatalog.From(plugins);
        }
        catch (Exception thrown) when (thrown is KeyNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>One member from its roster entity, or null where there is no
    /// such entity: a flag counts as set only when a game plays and its flags
    /// have it set.</summary>
    public static Character? Create(PluginSet plugins, CharacterRules rules, RecordId entity, EditorGame? game, ItemCatalog items)
    {
        EntityRecord? record = plugins.TryGet<EntityRecord>(entity);
        // The flag test checks the game on every call, so with no game every flag reads as unset.
        return record is null ? null : Character.Create(
            record, rules, plugins.Get<SpellRecord>, flag => game is not null && game.Network.IsSet(flag), items);
    }

    /// <summary>The editor's party for a shop or an item menu: a copy of the
    /// game's party when a game plays, otherwise a party with a sample
    /// member.</summary>
    public static Party CopyParty(PluginSet plugins, CharacterRules rules, EditorGame? game, ItemCatalog items)
    {
        if (game is not null)
        {
            return game.CopyParty();
        }
        Party party = new(items, null);
        Character? sample = Create(plugins, rules, GameState.Alaron, null, items);
        // If the plugins lack the Alaron entity, the sample party stays empty rather than failing.
        if (sample is not null)
        {
            party.Add(sample);
        }
        return party;
    }

    /// <summary>A member's label on a screen: prefixed with "New game" when no
    /// game plays or the game is new.</summary>
    public static string Label(EditorGame? game, Character member)
    {
        // A null game counts as new, so the prefix shows whenever no game plays.
        return game is null || game.IsNewGame ? "New game" + ' ' + member.Name : member.Name;
    }
}
