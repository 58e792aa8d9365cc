using DRADALIA.Core.Cameras;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scenes;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

using System.Numerics;

namespace DRADALIA.Core.MapObjects;

/// <summary>
/// A map with its objects resolved against an activation.
/// </summary>
public sealed class LoadedMap
{
	/// <summary>The cap on a link chain.</summary>
	public const int MaxLinks = 50 + 1;

	/// <summary>The distances used when deciding whether a scene object has faded out.</summary>
	public static readonly ObjectDistance PutOutDistances = ObjectDistance.Original;

	private readonly Dictionary<int, MapObject> _objects;
	private readonly HashSet<int> _active = [];
	private readonly Dictionary<int, Container> _containers = [];
	private readonly Dictionary<int, Teleporter> _teleporters = [];
	private readonly Dictionary<int, ContainerLook> _looks = [];
	private readonly Dictionary<int, CameraMove> _cameraMoves = [];

	private LoadedMap(MapRecord record, ChunkKey key) {
		Record = record;
		Key = key;
		_objects = record.Objects.ToDictionary(o => o.Index);
	}

	public MapRecord Record { get; }

	/// <summary>Where the scene is: every instance (and derived movement) is this far from the record.</summary>
	public Vector3 Origin { get; private init; }

	/// <summary>The share rolled for this activation.</summary>
	public float HarvestShare { get; private set; }

	public ChunkKey Key { get; }

	/// <summary>Null when the record doesn't have it.</summary>
	public MapObject? this[int index] => _objects.GetValueOrDefault(index);

	public IEnumerable<MapObject> Objects => Record.Objects;

	public bool IsActive(int index) => _active.Contains(index);

	internal void SetActive(int index, bool active) {
		if (active) _active.Add(index);
		else _active.Remove(index);
	}

	public Container? Container(int index) => _containers.GetValueOrDefault(index);

	public Teleporter? Teleporter(int index) => _teleporters.GetValueOrDefault(index);

	public CameraMove CameraMove(CameraObject camera) => _cameraMoves.TryGetValue(camera.Index, out var existing)
		? existing
		: _cameraMoves[camera.Index] = new(camera.Flags, camera.RefPoint is { } reference
			&& MapRecord.MapOf(reference) == Record.Id
			&& this[MapRecord.IndexOf(reference)] is ReferencePointObject notch
				? Origin + notch.Position
				: null, camera.Values);

	public ContainerLook Look(int sceneIndex) => _looks.GetValueOrDefault(sceneIndex);

	internal void SetLook(int sceneIndex, ContainerLook look) => _looks[sceneIndex] = look;

	/// <summary>
	/// Follows the link chain from <paramref name="from"/> to the first object of type <typeparamref name="T"/>.
	/// </summary>
	/// <remarks>Null when a link points at an object the record doesn't have.</remarks>
	public T? Linked<T>(MapObject from) where T : MapObject
	{
		var current = from;
		for (var links = 0; links < MaxLinks && current.Link is { } link; links++) {
			var next = this[MapRecord.IndexOf(link)];
			if (next is null) return null;

			current = next;
			if (current is T found) return found;
		}
		return current as T;
	}

	/// <summary>
	/// Loads this map exactly as the save has it: its objects by flag, nothing rolled.
	/// </summary>
	public static LoadedMap Scenery(
		MapRecord record,
		ChunkKey key,
		FlagNetwork flags,
		MapObjectMemory memory,
		Vector3 origin = default)
		=> Activate(record, key, flags.IsSetAsStored, memory, rolls: null, origin);

	/// <summary>
	/// Activates a record against the current state of the world.
	/// </summary>
	public static LoadedMap Activate(
		MapRecord record,
		ChunkKey key,
		FlagNetwork flags,
		MapObjectMemory memory,
		Party party,
		IRandom random,
		Vector3 origin = default)
		=> Activate(record, key, flags.IsSet, memory, (party, random), origin);

	private static LoadedMap Activate(
		MapRecord record,
		ChunkKey key,
		Func<RecordId, bool> isSet,
		MapObjectMemory memory,
		(Party Party, IRandom Random)? rolls,
		Vector3 origin)
	{
		var map = new LoadedMap(record, key) { Origin = origin };
		if (rolls is var (party, random)) map.HarvestShare = Containers.HarvestShare(party, random);

		// Pass 1: every teleporter decides; every container becomes an item without a look.
		foreach (var o in record.Objects) {
			if (o.Pak == PakVariant.Without) continue;

			var active = o switch {
				ContainerObject c => map.ActivateContainer(c, isSet, memory),
				TeleporterObject t => map.ActivateTeleporter(t, isSet, rolls),
				SceneObject s => MapObjectPresence.There(o, isSet) && !map.Remembered(memory, s),
				_ => MapObjectPresence.There(o, isSet)
			};
			map.SetActive(o.Index, active);
		}

		// Pass 2: a container's scene shows by its state; containers after, they span the pass above.
		foreach (var c in record.Objects.OfType<ContainerObject>()) {
			var scene = map.Linked<SceneObject>(c);
			if (scene is null || scene.Pak == PakVariant.Without) continue;

			map.SetActive(scene.Index, c.Kind < ContainerKind.Herb || map.IsActive(c.Index));
		}
		return map;
	}

	/// <summary>
	/// Re-derives which scenes not tied to a container show by flags and memory.
	/// </summary>
	/// <remarks>
	/// Anything whose visibility would now differ is set to that; returns whether any changed.
	/// </remarks>
	public bool Regate(FlagNetwork flags, MapObjectMemory memory) {
		var notScenes = Record.Objects.OfType<ContainerObject>()
			.Select(c => Linked<SceneObject>(c)?.Index).OfType<int>().ToHashSet();
		var redrawn = false;
		foreach (var scene in Record.Objects.OfType<SceneObject>()) {
			if (scene.Pak == PakVariant.Without || notScenes.Contains(scene.Index)) continue;

			var visible = MapObjectPresence.There(scene, flags.IsSet) && !Remembered(memory, scene);
			if (visible == IsActive(scene.Index)) continue;

			SetActive(scene.Index, visible);
			redrawn = true;
		}
		return redrawn;
	}

	/// <summary>Whether <paramref name="scene"/> was put out by an earlier visit.</summary>
	public bool Remembered(MapObjectMemory memory, SceneObject scene)
		=> memory.Find(new(MapRecord.VoxelId(Record.Id, scene.Index), MemoryKind.PutOut)) is not null;

	/// <summary>
	/// Decides which scenes faded out, remembering them and deactivating them.
	/// </summary>
	public IReadOnlyList<SceneObject> PutOut(in SceneView view, MapObjectMemory memory, RecordId centre)
	{
		List<SceneObject>? gone = null;
		Span<byte> alphas = stackalloc byte[2];
		foreach (var o in Record.Objects) {
			if (o is not SceneObject { GoesOut: true } scene || !IsActive(scene.Index)) continue;

			SceneObjectFade.Alphas(scene, Origin, view, alphas, PutOutDistances);
			if (alphas[0] == 0 || alphas[1] != 0) continue;

			SetActive(scene.Index, false);
			memory.Remember(new(MapRecord.VoxelId(centre, scene.Index), MemoryKind.PutOut), 0,
				MapObjectMemory.PutOutLoads);
			(gone ??= []).Add(scene);
		}
		return gone ?? [];
	}

	public bool Remembered(MapObjectMemory memory, ContainerObject container)
		=> memory.Find(new(MapRecord.VoxelId(Record.Id, container.Index), MemoryKind.Opened)) is not null;

	private bool ActivateContainer(ContainerObject o, Func<RecordId, bool> isSet, MapObjectMemory memory)
	{
		var item = _containers[o.Index] = new(o);
		var scene = Linked<SceneObject>(o);
		if (o.Kind >= ContainerKind.Herb) return MapObjectPresence.There(o, isSet) && !Remembered(memory, o);

		if (o.Opened is { } opened && isSet(opened) || Remembered(memory, o)) {
			if (scene is not null) SetLook(scene.Index, ContainerLook.Opened);
			item.Empty();
			return false;
		}

		if (o.Exploded is { } exploded && isSet(exploded)) {
			if (scene is not null) SetLook(scene.Index, ContainerLook.Destroyed);
			return false;
		}

		return true;
	}

	private bool ActivateTeleporter(
		TeleporterObject o,
		Func<RecordId, bool> isSet,
		(Party Party, IRandom Random)? rolls)
	{
		var item = _teleporters[o.Index] = new(o);
		if (!MapObjectPresence.There(o, isSet)) return false;

		// A hidden teleporter shows once its secret flag is set or the party's search beats its level.
		if (item.SecretLevel != 0 && (o.SecretFlag is not { } halves || !isSet(halves))) {
			if (rolls is not { } roll || roll.Party.SecretSearch(roll.Random) < item.SecretLevel) return false;
			item.SecretLevel = 0;
		}

		if (o.TrapFlag is { } disarmed && isSet(disarmed)) item.TrapLevel = 0;
		if (o.LockFlag is { } unlocked && isSet(unlocked)) item.LockLevel = 0;
		return true;
	}
}
