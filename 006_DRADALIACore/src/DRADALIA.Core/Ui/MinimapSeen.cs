namespace DRADALIA.Core.Ui;

using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

/// <summary>
/// Which of each world map's pieces the party has seen, saved with the
/// story.
/// </summary>
public sealed class MinimapSeen(PluginSet plugins)
{
    private readonly Dictionary<RecordId, HashSet<int>> _seen = [];

    /// <summary>Whether a piece has been seen, the map's own seen pieces by default.</summary>
    public bool IsSeen(MinimapRecord minimap, int section) => Pieces(minimap).Contains(section);

    /// <summary>Marks a piece seen without forgetting any other.</summary>
    public void See(MinimapRecord minimap, int section) => Pieces(minimap).Add(section);

    private HashSet<int> Pieces(MinimapRecord minimap) =>
        _seen.TryGetValue(minimap.Id, out HashSet<int>? pieces) ? pieces
            : _seen[minimap.Id] = [..minimap.Sections.Select((s, i) => (s, i)).Where(p => p.s.Seen).Select(p => p.i)];

    /// <summary>Every world's map whose seen pieces differ from the map's own.</summary>
    public IReadOnlyList<SaveMinimap> Save() =>
        [.. _seen.Where(e =>
            {
                MinimapRecord? minimap = plugins.TryGet<MinimapRecord>(e.Key);
                return minimap is null ||
                    !e.Value.SetEquals(minimap.Sections.Select((s, i) => (s, i)).Where(p => p.s.Seen).Select(p => p.i));
            }).OrderBy(e => e.Key.ToString(), StringComparer.Ordinal)
            .Select(e => new SaveMinimap(e.Key, [.. e.Value.Order()]))];

    /// <summary>Each saved map's seen pieces, in place of the map's own, with any the map lacks reported.</summary>
    public void Load(IReadOnlyList<SaveMinimap> saved, List<string> problems)
    {
        foreach (SaveMinimap entry in saved)
        {
            MinimapRecord? minimap = plugins.TryGet<MinimapRecord>(entry.Minimap);
            if (minimap is null)
            {
                problems.Add($"{entry.Minimap} isn't a minimap any plugin has.");
                continue;
            }
            HashSet<int> pieces = _seen[entry.Minimap] = [];
            foreach (int section in entry.Seen)
                if (section >= 0 && section < minimap.Sections.Count) pieces.Add(section); else problems.Add($"{entry.Minimap} has no piece {section}.");
        }
    }
}
