using System.Text.Json.Nodes;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins;

/// <summary>One record or asset the plugins hold: its files, and a line that says what it is.</summary>
public sealed record CatalogEntry(RecordId Id, string Summary, IReadOnlyList<AssetFile> Assets)
{
    /// <summary>The archive index of a Borg-keyed record, for searching by it.</summary>
    public int? Borg => RecordTypes.Info(Id.Type).Key == KeyKind.Borg ? Convert.ToInt32(Id.Key, 16) : null;

    /// <summary>The asset with this extension, if the entry has one.</summary>
    public AssetFile? Asset(string extension) => Assets.FirstOrDefault(a => a.Extension == extension);
}

/// <summary>A record that names another, and where in it: <c>objects[3].link</c>.</summary>
public sealed record RecordReference(RecordId From, string Path);

/// <summary>The editor's index of every record and asset over a plugin set, and of what names what.</summary>
public sealed class PluginCatalog
{
    private readonly Dictionary<RecordId, CatalogEntry> _entries;
    private readonly Dictionary<RecordId, List<RecordReference>> _references = [];

    private PluginCatalog(PluginSet plugins)
    {
        Plugins = plugins;
        var assets = plugins.Assets().ToLookup(a => a.Id);
        _entries = plugins.Ids.Concat(assets.Select(a => a.Key)).Distinct()
            .ToDictionary(id => id, id => new CatalogEntry(id, Summary(plugins.GetJson(id), assets[id]), [.. assets[id]]));
        Entries = [.. _entries.Values.OrderBy(e => e.Id.ToString(), StringComparer.Ordinal)];
        Types = [.. RecordTypes.Names.Where(type => _entries.Keys.Any(id => id.Type == type))];
        foreach (var id in plugins.Ids)
            Collect(id, plugins.GetJson(id), "");
    }

    public static PluginCatalog Build(PluginSet plugins) => new(plugins);

    public PluginSet Plugins { get; }

    /// <summary>Every entry, in ID order.</summary>
    public IReadOnlyList<CatalogEntry> Entries { get; }

    /// <summary>The record types that have entries, in the registry's order.</summary>
    public IReadOnlyList<string> Types { get; }

    public CatalogEntry? Find(RecordId id) => _entries.GetValueOrDefault(id);

    /// <summary>Every place a record names <paramref name="id"/>.</summary>
    public IReadOnlyList<RecordReference> ReferencesTo(RecordId id) => _references.GetValueOrDefault(id) ?? [];

    /// <summary>A map object, by its voxel ID.</summary>
    public string Describe(RecordId voxel)
        => MapRecord.Find(Plugins, voxel) is { } o ? Describe(o) : "No such object";

    /// <summary>A map object: its kind, and what it links to.</summary>
    public string Describe(MapObject o)
    {
        var kind = MapObjectKinds.All.FirstOrDefault(k => k.Type == o.GetType()).Name ?? o.GetType().Name;
        return o.Link is { } link ? $"{kind} → {(Find(link)?.Summary is { Length: > 0 } summary ? summary : link)}" : kind;
    }

    /// <summary>Cuts a text down to <paramref name="length"/> characters, marking the cut.</summary>
    public static string Truncate(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

    private static string Summary(JsonObject? json, IEnumerable<AssetFile> assets)
    {
        foreach (var field in (string[])["name", "label", "text", "title", "description"])
            if (json?[field] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0)
                return text.ReplaceLineEndings(" ");
        return string.Join(", ", assets.Select(a => a.Extension + " asset"));
    }

    private void Collect(RecordId from, JsonNode? node, string path)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (name, value) in o)
                    Collect(from, value, path.Length == 0 ? name : path + "." + name);
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                    Collect(from, a[i], $"{path}[{i}]");
                break;
            case JsonValue v when v.TryGetValue<string>(out var text) && RecordId.TryParse(text, out var to) && to != from:
                if (!_references.TryGetValue(to, out var list)) _references[to] = list = [];
                list.Add(new RecordReference(from, path));
                break;
        }
    }
}
