using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace DRADALIA.Plugins;
/// The aidyn.* records -- the game's data, with every mod's patches applied in load order. Build it for a checkout with <see cref="Load(IEnumerable{string})"/>; both the game and the tools call just that.
public sealed class PluginSet
{
    public const string SchemaField = "$schema";
    private readonly Dictionary<RecordId, JsonObject> _records = [];
    /// Which plugins set each path of each record, in load order.
    private readonly Dictionary<RecordId, Dictionary<string, List<string>>> _setters = [];
    /// The plugin that gave each record its first value; merging into a record can only list later plugins, since it already has one.
    private readonly Dictionary<RecordId, string> _definedBy = [];
    /// Each plugin's place in the load order, for sorting setter lists.
    private readonly Dictionary<string, int> _loadIndex;
    /// <summary>
    /// Validate and TryGet share this cache under the same key. A record Validate has deserialised
    /// isn't deserialised again for TryGet, and the reverse.
    /// </summary>
    private readonly ConcurrentDictionary<(RecordId, Type), object> _typed = [];
    /// Every record of a type, built once apiece; the game keeps them for the whole run, and each build is a full deserialize of every one.
    private readonly ConcurrentDictionary<(string, Type), object> _typedAll = [];
    private readonly ConcurrentDictionary<RecordId, (int Width, int Height)> _imageSizes = [];

    private PluginSet(IReadOnlyList<Plugin> plugins)
    {
        Plugins = plugins;
        // Plugin IDs are compared ordinally, as everywhere in this class.
        _loadIndex = plugins.Select((p, i) => (p.Manifest.Id, i)).ToDictionary(p => p.Id, p => p.i, StringComparer.Ordinal);
    }

    public IReadOnlyList<Plugin> Plugins { get; }

    /// <summary>
    /// These are in dictionary order, not ID order. Validate and All sort for themselves.
    /// </summary>
    public IEnumerable<RecordId> Ids => _records.Keys;

    /// Every path of a record that more than one plugin after its definer has set, by record and path.
    public IEnumerable<FieldConflict> Conflicts => _setters
        .SelectMany(r => r.Value.Select(s => new FieldConflict(r.Key, s.Key, [.. s.Value.Where(p => p != _definedBy.GetValueOrDefault(r.Key))])))
        .Where(c => c.Plugins.Count > 1)
        .OrderBy(c => c.Record.ToString(), StringComparer.Ordinal)
        .ThenBy(c => c.Path, StringComparer.Ordinal);

    /// Loads a checkout's plugins, in order.
    public static PluginSet Load(IEnumerable<string> directories) => Load([.. directories.Select(Plugin.Open)]);

    private static PluginSet Load(IReadOnlyList<Plugin> plugins)
    {
        var set = new PluginSet(plugins);
        var loaded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var plugin in set.Plugins)
        {
            // Dependencies must appear earlier in the list. The plugin's own ID is added only
            // afterwards, so a plugin naming itself is refused.
            foreach (var dependency in plugin.Manifest.Dependencies ?? [])
                if (!loaded.Contains(dependency))
                    throw new InvalidDataException($"Plugin {plugin.Manifest.Id} needs {dependency} to load before it.");
            if (!loaded.Add(plugin.Manifest.Id))
                throw new InvalidDataException($"Plugin {plugin.Manifest.Id} is loaded twice.");
            // Records merge in list order, so a patch only sees plugins before it.
            set.AddRecords(plugin);
        }
        return set;
    }

    /// Loads every plugin a checkout has installed, the base plugin the game is built on first.
    public static PluginSet LoadInstalled(string pluginsDirectory)
    {
        // The base folder is excluded whatever its case, but it is opened at exactly "aidyn.base".
        var basePath = Path.Combine(pluginsDirectory, "aidyn.base");
        var plugins = Directory.EnumerateDirectories(pluginsDirectory)
            .Where(d => !string.Equals(Path.GetFileName(d), "aidyn.base", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(d, "plugin.json")))
            .Select(Plugin.Open)
            .ToList();
        foreach (var plugin in plugins)
        {
            // The trailing separator is trimmed so that GetFileName doesn't return "".
            var folder = Path.GetFileName(plugin.Directory.TrimEnd('/', '\\'));
            // The comparison is ordinal, so the folder name's case must match the ID exactly.
            if (!string.Equals(folder, plugin.Manifest.Id, StringComparison.Ordinal))
                throw new InvalidDataException($"The plugin in folder \"{folder}\" says its ID is \"{plugin.Manifest.Id}\"; a plugin's folder must be named for its ID.");
        }
        var basePlugin = Plugin.Open(basePath);
        // Passing the base ID makes a mod that claims it fail as loaded twice.
        var order = LoadOrder(plugins, basePlugin.Manifest.Id);
        var load = new Plugin[1 + order.Count];
        var i = 0;
        load[i++] = basePlugin;
        foreach (var plugin in order) load[i++] = plugin;
        return Load(load);
    }

    /// <see cref="LoadInstalled"/>, refused unless the plugins make sense: every record type they define must be the base plugin's (it's the vocabulary the game reads), extending it one mod at a time, so one Yepp build serves any set of plugins. The base plugin must be installed at all; without it there's no other vocabulary to refuse to extend.
    public static PluginSet LoadInstalledChecked(string pluginsDirectory)
    {
        BasePlugin.Require(pluginsDirectory);
        var set = LoadInstalled(pluginsDirectory);
        var problems = set.Validate();
        // int.MaxValue makes the message list every problem.
        if (!problems.IsClean) throw new InvalidDataException(problems.Describe(int.MaxValue));
        return set;
    }

    /// Checks every record of every plugin, patched, against its type: each record once, in ID order.
    public ValidationReport Validate()
    {
        var problems = new List<RecordProblem>();
        // Ordering by the ID string makes the report the same on every run.
        foreach (var (id, json) in _records.OrderBy(r => r.Key.ToString(), StringComparer.Ordinal))
        {
            var type = RecordTypes.ClassOf(id.Type);
            // Types with no class are neither deserialised nor shape-checked.
            if (type is null) continue;
            // This uses the strict options. A success is cached, so a later TryGet of the same
            // type reuses it.
            try { _typed.GetOrAdd((id, type), static (_, arg) => JsonSerializer.Deserialize(arg.json, arg.type, PluginJson.Strict)!, (json, type)); }
            catch (System.Text.Json.JsonException ex)
            {
                var path = SetterPath(json, type, ex.Path);
                problems.Add(new RecordProblem(id, path, Blame(id, path), TrimMessage(ex.Message)));
            }
            // The shape check runs even after a failed deserialise, so one record can report
            // several problems.
            CheckShape(id, json, type, "", problems);
        }
        return new ValidationReport(problems);
    }

    /// <summary>
    /// A problem is blamed on the last plugin in load order to set the path or any path around it.
    /// Failing that it goes to the definer, and "?" if there's neither.
    /// </summary>
    private string Blame(RecordId id, string path) => Setters(id, path) is { Count: > 0 } setters ? setters[^1] : _definedBy.GetValueOrDefault(id) ?? "?";

    /// The plugin-set path behind a record's own JSON path: a keyed list's elements are named by their key rather than their index.
    private static string SetterPath(JsonObject record, Type type, string? jsonPath)
    {
        var path = "";
        JsonNode? value = record;
        var inType = type;  // the type holding the property value is in
        RecordSchema.Property? found = null;
        // "$.sky.clouds" is sky.clouds. JSON names under a derived type may not be on the base type's schema at all, so the types are followed as far as they're known: from the object's own "type" discriminator, or the declared type, failing that.
        var rest = jsonPath is not null && jsonPath.Length > 1 && jsonPath.StartsWith('$') ? jsonPath.AsSpan(1) : [];
        while (rest.Length > 0)
        {
            if (rest[0] == '.')
            {
                // end is counted within rest[1..], so the name is rest[1..(end + 1)]. For
                // ".sky.clouds", end is 3, the name is "sky" and rest becomes ".clouds".
                var end = rest[1..].IndexOfAny(['.', '[']);
                var name = end < 0 ? rest[1..].ToString() : rest[1..(end + 1)].ToString();
                rest = end < 0 ? [] : rest[(end + 1)..];
                path = path.Length == 0 ? name : path + "." + name;
                found = RecordSchema.Find(inType!, name);
                value = (value as JsonObject)?[name];
                // Once a name isn't in the schema, inType is null and any deeper list elements
                // fall back to their indices.
                inType = found is not null ? (value is JsonObject named ? RecordSchema.Concrete(found.Type, named) : found.Type) : null;
            }
            else if (rest[0] == '[')
            {
                // A keyed list's element is an array index in the JSON and a key in the plugin set, and its properties follow the key with a dot.
                var close = rest.IndexOf(']');
                // A bracket that isn't a plain index ends the walk, and the path so far is
                // returned.
                if (close < 0 || !int.TryParse(rest[1..close], System.Globalization.CultureInfo.InvariantCulture, out var index))
                    break;
                rest = rest[(close + 1)..];
                value = value is JsonArray a && index < a.Count ? a[index] : null;
                var element = inType is null ? null : RecordSchema.ElementType(inType);
                // A keyed element is named by its key, an unkeyed one by its index.
                // "$.zones[2].depth" becomes "zones[k].depth" when zones is keyed, and
                // "zones[2].depth" otherwise.
                path += "[" + (found?.Keyed?.KeyOf(value) ?? index.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "]";
                inType = element is not null ? (value is JsonObject item ? RecordSchema.Concrete(element, item) : element) : null;
                // found is cleared so that a list nested in a list doesn't take the outer list's
                // key.
                found = null;
            }
            else break;
        }
        return path;
    }

    /// A message without its JSON path, which the problem gives as a plugin-set path, and without the records namespace in its type names.
    private static string TrimMessage(string message)
    {
        // The message's " Path: $..." tail is cut because the problem carries its own plugin-set
        // path.
        var at = message.IndexOf(" Path: $", StringComparison.Ordinal);
        if (at >= 0) message = message[..at];
        return message.Replace("DRADALIA.Plugins.Records.", "", StringComparison.Ordinal).Replace(" Consider updating its nullability annotation.", "", StringComparison.Ordinal);
    }

    /// Things deserialising can't see: a derived record without its type, and a keyed list with two elements sharing a key.
    private void CheckShape(RecordId id, JsonObject json, Type type, string prefix, List<RecordProblem> problems)
    {
        var derived = RecordSchema.DerivedTypes(type);
        // The raw "type" member is tested before Concrete resolves the derived type.
        if (derived.Count > 0 && json["type"] is null)
        {
            var path = prefix.TrimEnd('.');
            problems.Add(new RecordProblem(id, path, Blame(id, path), (path.Length == 0 ? "The record" : path) + " lacks its type: one of " + string.Join(", ", derived.Select(k => k.Item1)) + "."));
        }
        type = RecordSchema.Concrete(type, json);
        foreach (var (name, value) in json)
        {
            var property = RecordSchema.Find(type, name);
            // Names the schema doesn't know are left to the deserialiser to report.
            if (property is null) continue;
            if (value is JsonArray array && RecordSchema.ElementType(property.Type) is { } element)
            {
                var keys = new HashSet<string>(StringComparer.Ordinal);
                for (var i = 0; i < array.Count; i++)
                {
                    var key = property.Keyed?.KeyOf(array[i]);
                    // This builds the path the same way SetterPath does, so Blame looks up the
                    // paths the setters were recorded under.
                    var at = $"{prefix}{name}[{key ?? i.ToString(System.Globalization.CultureInfo.InvariantCulture)}]";
                    // A duplicate element isn't checked further. Elements with no key never count
                    // as duplicates.
                    if (key is not null && !keys.Add(key)) problems.Add(new RecordProblem(id, at, Blame(id, at), $"Two elements of {prefix}{name} are keyed {key}."));
                    else if (array[i] is JsonObject element2) CheckShape(id, element2, element, at + ".", problems);
                }
            }
            else if (value is JsonObject node) CheckShape(id, node, property.Type, prefix + name + ".", problems);
        }
    }

    /// Every plugin, in the order their records merge: each after its dependencies and the plugins it loads after ("dependencies" and "loadAfter") that are among them; otherwise by ID. The plugin loaded first can't be among them.
    public static IReadOnlyList<Plugin> LoadOrder(IEnumerable<Plugin> plugins, string? loadedFirst = null)
    {
        var byId = new SortedDictionary<string, Plugin>(StringComparer.Ordinal);
        foreach (var plugin in plugins)
            if (plugin.Manifest.Id == loadedFirst || !byId.TryAdd(plugin.Manifest.Id, plugin))
                throw new InvalidDataException($"Plugin {plugin.Manifest.Id} is loaded twice.");
        // each plugin's edges to the plugins that are loading
        var after = byId.ToDictionary(p => p.Key, p => new SortedSet<string>(
            (p.Value.Manifest.Dependencies ?? []).Concat(p.Value.Manifest.LoadAfter ?? []).Where(byId.ContainsKey), StringComparer.Ordinal), StringComparer.Ordinal);
        var order = new List<Plugin>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        while (order.Count < byId.Count)
        {
            // the first unplaced plugin, by ID, whose edges are all placed
            var next = byId.Keys.FirstOrDefault(id => !placed.Contains(id) && after[id].All(placed.Contains));
            if (next is null)
            {
                var done = new SortedSet<string>(byId.Keys.Where(id => !placed.Contains(id)), StringComparer.Ordinal);
                // strip the plugins none of those left waits on, until the ones left wait on one another
                bool removed;
                do
                {
                    var wanted = done.SelectMany(id => after[id]).ToHashSet(StringComparer.Ordinal);
                    // Each pass drops the plugins that no plugin left waits on. When nothing more
                    // drops, each plugin left is waited on by another left, which leaves the ones
                    // in the cycle to name.
                    removed = done.RemoveWhere(id => !wanted.Contains(id)) > 0;
                } while (removed);
                throw new InvalidDataException("These plugins depend on or load after each other in a cycle: " + string.Join(", ", done) + ".");
            }
            placed.Add(next);
            order.Add(byId[next]);
        }
        return order;
    }

    public bool Contains(RecordId id) => _records.ContainsKey(id);

    /// The plugin that defined a record, if it's defined.
    public string? DefinedBy(RecordId id) => _definedBy.GetValueOrDefault(id);

    /// The plugins whose values currently stand at a path of a record, later plugins winning - where a value in Settings traces to, and the plugins any problem with it might be down to.
    public IReadOnlyList<string> Setters(RecordId id, string path)
    {
        if (!_setters.TryGetValue(id, out var paths)) return [];
        var plugins = new HashSet<string>(StringComparer.Ordinal);
        // A plugin that replaced a whole list or object also stands behind every path inside it.
        foreach (var ancestor in Ancestors(path))
            foreach (var plugin in paths.GetValueOrDefault(ancestor) ?? []) plugins.Add(plugin);
        return InLoadOrder(plugins);
    }

    /// The plugins that have patched a record, later plugins winning - where its current state traces to, and what a problem lets a Yepp developer know.
    public IReadOnlyList<string> Patchers(RecordId id)
    {
        // the defining plugin sets every member it gives the record, so it's left out
        if (!_setters.TryGetValue(id, out var paths)) return [];
        var definer = _definedBy.GetValueOrDefault(id);
        // A definer's own later patches to its record are left out as well.
        return InLoadOrder(paths.Values.SelectMany(p => p).Where(p => p != definer).ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Plugins not in the load order sort last. OrderBy keeps ties in their given order.
    /// </summary>
    private List<string> InLoadOrder(IEnumerable<string> plugins) => plugins.OrderBy(p => _loadIndex.GetValueOrDefault(p, int.MaxValue)).ToList();

    /// A path and every path it nests in: "zones[2].depth" is in "zones[2]" and "zones".
    private static IEnumerable<string> Ancestors(string path)
    {
        // Depth counts open brackets so that a dot or bracket inside a key doesn't split the path.
        // Only the outermost bracket pair yields.
        var depth = 0;
        for (var i = 0; i < path.Length; i++)
        {
            switch (path[i])
            {
                case '[':
                    if (depth++ == 0) yield return path[..i];
                    break;
                case ']':
                    // A ']' that ends the path yields nothing here; the final yield covers it.
                    if (--depth == 0 && i + 1 < path.Length) yield return path[..(i + 1)];
                    break;
                // A dot straight after ']' is skipped because the ']' already yielded that same
                // prefix. "zones[a.b].depth" gives "zones", "zones[a.b]" and then the whole path.
                case '.' when depth == 0 && i > 0 && path[i - 1] != ']':
                    yield return path[..i];
                    break;
            }
        }
        yield return path;
    }

    /// The assets to install: every file under any plugin's assets/ whose path spells a record ID, and for any file more than one plugin has, the last one's wins.
    public IEnumerable<AssetFile> Assets()
    {
        var files = new Dictionary<(RecordId, string), AssetFile>();
        foreach (var plugin in Plugins)
        {
            var root = Path.Combine(plugin.Directory, "assets");
            if (!Directory.Exists(root)) continue;
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var parts = Path.GetRelativePath(root, path).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
                var extension = Path.GetExtension(path);
                // The path needs at least a namespace, a type and a key, and the extension needs
                // at least one character after the dot.
                if (parts.Length < 3 || extension.Length < 2) continue;
                // Only the last extension is stripped, so "a.b.png" gives the key "a.b".
                parts[^1] = Path.GetFileNameWithoutExtension(parts[^1]);
                // For example, assets/aidyn/image/ui/icon.png gives "aidyn:image/ui/icon" with
                // "png".
                if (!RecordId.TryParse($"{parts[0]}:{parts[1]}/{string.Join('/', parts[2..])}", out var id))
                    continue;
                // Plugins run in load order, so a later plugin's file replaces an earlier one's.
                files[(id, extension[1..])] = new AssetFile(id, extension[1..], path, plugin.Manifest.Id);
            }
        }
        return files.Values;
    }

    /// <summary>The record's JSON as the plugins have it, patches and all; the manager reads it to show what a plugin changed.</summary>
    public JsonObject? GetJson(RecordId id) => _records.GetValueOrDefault(id);

    /// <summary>A record as its type; it must be defined.</summary>
    public T Get<T>(RecordId id) where T : class
        => TryGet<T>(id) ?? throw new KeyNotFoundException($"No record {id}.");

    /// <summary>A record as its type, or null if it isn't defined.</summary>
    public T? TryGet<T>(RecordId id) where T : class
    {
        CheckReads<T>(id.Type);
        // The cast is sound because the cache key includes typeof(T).
        return _records.TryGetValue(id, out var json)
            ? (T)_typed.GetOrAdd((id, typeof(T)), static (_, json) => JsonSerializer.Deserialize<T>(json, PluginJson.Options)!, json)
            : null;
    }

    /// The defined records of a type, in ID order; deserialised once apiece.
    public IReadOnlyList<T> All<T>(string type) where T : class
    {
        CheckReads<T>(type);
        // Records don't change after loading, so each list is built once and kept. Every key
        // exists, so TryGet never gives null here.
        return (IReadOnlyList<T>)_typedAll.GetOrAdd((type, typeof(T)), static (key, set) =>
            set._records.Keys.Where(id => id.Type == key.Item1).OrderBy(id => id.ToString(), StringComparer.Ordinal)
                .Select(set.TryGet<T>).ToList().AsReadOnly(), this);
    }

    /// The defined records of a type; a type whose vocabulary the base plugin hasn't grown says so rather than answering everything.
    public IReadOnlyList<T> All<T>() where T : class => All<T>(RecordTypes.Of<T>().Name);

    /// The one record of a singleton type - the game's map, and so on.
    public T Singleton<T>() where T : class => Get<T>(RecordTypes.SingletonOf<T>().SingletonId);

    /// The singleton record, or null if no plugin defines it.
    public T? TrySingleton<T>() where T : class => TryGet<T>(RecordTypes.SingletonOf<T>().SingletonId);

    /// A type can only be deserialised as one of its own schema's classes; that a type isn't in the game's vocabulary at all is <see cref="All{T}()"/>'s error.
    private static void CheckReads<T>(string type)
    {
        if (!RecordTypes.Info(type).Reads(typeof(T)))
            throw new ArgumentException($"A {type} record doesn't read as {typeof(T).Name}.", nameof(T));
    }

    /// <summary>An asset by its ID and extension; for one more than one plugin defines, the last one's file.</summary>
    public string? FindAsset(RecordId id, string extension)
    {
        // This is the same layout Assets parses: namespace/type/key segments.
        var file = Path.Combine([id.Namespace, id.Type, .. id.Key.Split('/')]) + "." + extension;
        // Searching from the last plugin matches Assets, where the last file wins.
        for (var i = Plugins.Count - 1; i >= 0; i--)
        {
            var path = Path.Combine(Plugins[i].Directory, "assets", file);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// An image's size in pixels; 0×0 for anything that can't be read. Cached here rather than in the readers, since it's asked for once per occurrence of an entity.
    public (int Width, int Height) ImageSize(RecordId image)
        => _imageSizes.GetOrAdd(image, static (id, set) => set.FindAsset(id, "png") is { } file ? DRADALIA.Plugins.Assets.PngHeader.Size(file) ?? (0, 0) : (0, 0), this);

    private void AddRecords(Plugin plugin)
    {
        var records = Path.Combine(plugin.Directory, "records");
        if (!Directory.Exists(records)) return;
        // Files are read in byte order of their paths, so records merge in the same order within a
        // plugin on every machine.
        foreach (var file in Directory.EnumerateFiles(records, "*.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var contents = JsonNode.Parse(File.ReadAllBytes(file), null, PluginJson.DocumentOptions);
            var objects = contents switch
            {
                JsonArray array => array.Select(n => n as JsonObject),
                JsonObject single => [single],
                _ => (IEnumerable<JsonObject?>)[null],
            };
            foreach (var o in objects)
            {
                if (o is null) throw new InvalidDataException(file + ": a record file holds objects, or an array of them.");
                Add(plugin.Manifest.Id, file, o);
            }
        }
    }

    private void Add(string pluginId, string file, JsonObject o)
    {
        // "$schema" is removed from the parsed object first, so it never becomes a record member
        // or patch member.
        o.Remove(PluginSet.SchemaField);
        // An "id" or "patch" given as JSON null reads as absent here.
        if (o["id"] is JsonValue idValue && o["patch"] is null)
        {
            var id = ParseId(file, idValue);
            if (id.Namespace != pluginId)
                throw new InvalidDataException($"{file}: {pluginId} can only add records in its own namespace, not {id}. Patch it instead.");
            // The stored record is a copy, and later patches change it in place.
            if (!_records.TryAdd(id, (JsonObject)o.DeepClone()))
                throw new InvalidDataException($"{file}: {id} is defined twice.");
            _definedBy[id] = pluginId;
            // Only top-level members are recorded for the definer. Setters looks up ancestors, so
            // nested paths still trace back to it.
            foreach (var (member, _) in o)
                if (member != "id") AddSetter(id, member, pluginId);
        }
        else if (o["patch"] is JsonValue patchValue && o["id"] is null)
        {
            var id = ParseId(file, patchValue);
            if (!_records.TryGetValue(id, out var record))
                throw new InvalidDataException($"{file}: patches {id}, which no earlier plugin defines.");
            // "patch" is removed so that it isn't merged in as a member.
            o.Remove("patch");
            // A failed merge is rethrown with the file and record prefixed. The callback records
            // every path the patch sets.
            try { MergePatch.Apply(record, o, RecordTypes.ClassOf(id.Type), path => AddSetter(id, path, pluginId)); }
            catch (InvalidDataException ex) { throw new InvalidDataException($"{file}: patching {id}: {ex.Message}", ex); }
        }
        else throw new InvalidDataException(file + ": each object needs exactly one of \"id\" and \"patch\".");
    }

    private void AddSetter(RecordId id, string path, string pluginId)
    {
        if (!_setters.TryGetValue(id, out var paths)) _setters[id] = paths = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (!paths.TryGetValue(path, out var plugins)) paths[path] = plugins = [];
        // A plugin that sets a path more than once in a row is listed once.
        if (plugins.Count == 0 || plugins[^1] != pluginId) plugins.Add(pluginId);
    }

    /// <summary>
    /// The ID must be a JSON string that parses; any other value is refused with its JSON text.
    /// </summary>
    private static RecordId ParseId(string file, JsonValue value)
        => value.TryGetValue<string>(out var text) && RecordId.TryParse(text, out var id, out _)
            ? id
            : throw new InvalidDataException($"{file}: \"{value}\" isn't a record ID.");
}
