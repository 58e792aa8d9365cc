namespace DRADALIA.Core.Controls;

using System.Text.Json;
using System.Text.Json.Serialization;

using DRADALIA.Core.Ui;

/// <summary>The controls, as bound: each one's inputs on the keyboard and on the controller.</summary>
[JsonConverter(typeof(ControlBindingsJson))]
public sealed class ControlBindings
{
    readonly Dictionary<string, List<string>> _bindings = [];

    public ControlBindings() => Reset();

    /// <summary>Incremented on each change.</summary>
    public int Version { get; private set; }

    public IReadOnlyList<string> Get(string control) => _bindings[control];

    public IReadOnlyList<string> Get(string control, ControlDevice device) => [.. _bindings[control].Where(b => Binding.DeviceOf(b) == device)];

    /// <summary>Is every control still on its shipped inputs?</summary>
    public bool IsDefault => GameControls.All.All(c => _bindings[c.Id].SequenceEqual([.. c.Keyboard, .. c.Controller]));

    /// <summary>Put every control back on its shipped inputs.</summary>
    public void Reset()
    {
        foreach (var control in GameControls.All) _bindings[control.Id] = [.. control.Keyboard, .. control.Controller];
        Version++;
    }

    /// <summary>A copy whose lists are its own.</summary>
    public ControlBindings Copy()
    {
        var copy = new ControlBindings();
        foreach (var (id, bindings) in _bindings) copy._bindings[id] = [.. bindings];
        return copy;
    }

    /// <summary>Bind a button control to one key or button of the given device, taking it from any control it clashes with.</summary>
    public BindResult Rebind(string id, ControlDevice device, string binding)
    {
        var control = GameControls.Get(id);
        if (control.Kind != ControlKind.Button || Binding.IsSource(binding) || Binding.DeviceOf(binding) != device) return BindResult.Refused(device == ControlDevice.Keyboard ? "Not a Key" : "Not a Button");
        if (Binding.Reserved.Contains(binding)) return BindResult.Refused("Kept for Debugging");
        return Change(control, device, [binding]);
    }

    /// <summary>Set the sources a control reads on one device - each must be allowed there, and they are kept in the allowed order.</summary>
    public BindResult SetSources(string id, ControlDevice device, IEnumerable<string> sources)
    {
        var control = GameControls.Get(id);
        var cell = sources.Distinct().ToList();
        if (control.Kind != ControlKind.Sources || cell.Any(s => !control.AllowedOn(device).Contains(s))) return BindResult.Refused("Not a Source");
        cell = [.. control.AllowedOn(device).Where(cell.Contains)];
        return Change(control, device, cell);
    }

    /// <summary>Clear a control's inputs on one device.</summary>
    public BindResult Clear(string id, ControlDevice device) => Change(GameControls.Get(id), device, []);

    /// <summary>Pairs of controls live in the same situations that share an input - a loaded profile can hold what no rebinding could.</summary>
    public IEnumerable<BindingConflict> Conflicts()
    {
        var all = GameControls.All;
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
            {
                var (a, b) = (all[i], all[j]);
                var shared = a.LiveIn & b.LiveIn;
                if (shared == 0 || a.Kind == ControlKind.Sources && b.Kind == ControlKind.Sources) continue;
                var inputs = _bindings[b.Id].SelectMany(Binding.Inputs).ToHashSet();
                foreach (var input in _bindings[a.Id].SelectMany(Binding.Inputs).Where(inputs.Contains)) yield return new(a.Id, b.Id, input, shared);
            }
    }

    /// <summary>The controls bound differently from their shipped inputs - what the file keeps.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Changed() => GameControls.All.Where(c => !_bindings[c.Id].SequenceEqual([.. c.Keyboard, .. c.Controller])).ToDictionary(c => c.Id, c => (IReadOnlyList<string>)_bindings[c.Id]);

    /// <summary>Take what a profile says - invalid, reserved and disallowed inputs are dropped; an essential control left bare on a device gets that device's shipped inputs back.</summary>
    public void Load(string id, IEnumerable<string> bindings)
    {
        var control = GameControls.Find(id);
        if (control is null) return;
        var cell = bindings.Where(b => Binding.IsValid(b) && !Binding.Reserved.Contains(b) && (control.Kind == ControlKind.Sources ? control.Allowed.Contains(b) : !Binding.IsSource(b))).Distinct().ToList();
        foreach (var device in Enum.GetValues<ControlDevice>())
            if (control.Essential && !cell.Any(b => Binding.DeviceOf(b) == device)) cell.AddRange(control.Defaults(device));
        _bindings[id] = cell;
        Version++;
    }

    BindResult Change(GameControl control, ControlDevice device, List<string> cell)
    {
        if (control.Essential && cell.Count == 0) return BindResult.Refused(control.Label + " Needs a Binding");
        var clears = cell.SelectMany(Binding.Inputs).ToHashSet();
        var stolen = new Dictionary<string, List<string>>();
        foreach (var other in GameControls.All)
        {
            if (other == control || (other.LiveIn & control.LiveIn) == 0 || other.Kind == ControlKind.Sources && control.Kind == ControlKind.Sources) continue;
            var kept = _bindings[other.Id].Where(b => !Binding.Inputs(b).Any(clears.Contains)).ToList();
            if (kept.Count == _bindings[other.Id].Count) continue;
            if (other.Essential && !kept.Any(b => Binding.DeviceOf(b) == device)) return BindResult.Refused(other.Label + " Needs It");
            stolen[other.Id] = kept;
        }
        foreach (var (id, kept) in stolen) _bindings[id] = kept;
        _bindings[control.Id] = [.. _bindings[control.Id].Where(b => Binding.DeviceOf(b) != device), .. cell];
        _bindings[control.Id] = [.. _bindings[control.Id].OrderBy(Binding.DeviceOf)];
        Version++;
        return new([.. stolen.Keys.Select(id => GameControls.Get(id).Label)]);
    }
}

/// <summary>The controls file - only what is bound differently from the shipped inputs is written; a fresh one is the defaults.</summary>
public sealed class ControlBindingsJson : JsonConverter<ControlBindings>
{
    public override ControlBindings Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var controls = new ControlBindings();
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            reader.Skip();
            return controls;
        }
        var bindings = JsonSerializer.Deserialize<Dictionary<string, string[]>>(ref reader) ?? [];
        foreach (var (id, inputs) in bindings) controls.Load(id, inputs ?? []);
        return controls;
    }

    public override void Write(Utf8JsonWriter writer, ControlBindings value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (id, bindings) in value.Changed())
        {
            writer.WritePropertyName(id);
            writer.WriteStartArray();
            foreach (var binding in bindings) writer.WriteStringValue(binding);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
}
