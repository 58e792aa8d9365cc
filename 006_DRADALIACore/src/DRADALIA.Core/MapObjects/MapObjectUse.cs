using System.Numerics;

using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

/// <summary>
///     The overworld's object verbs: the reach a use picks its candidates by, what the party treads on
///     and touches, and the loot, disarm, pick-lock, teleport and trigger rules, with the popups they show.
/// </summary>
public sealed class MapObjectUse
{
	/// <summary>Ticks a map object's camera holds the view before the focused camera returns (one second).</summary>
	public const int TreadCameraTicks = 60;

	private readonly GameState _game;
	private readonly MenuText _text;
	private readonly IMapObjectHost _host;
	private (LoadedMap Map, CameraObject Camera)? _trodden;
	private int _treadTicks;
	/// <summary>
	/// The tick is kept so CurrentCamera can tell whether the camera stepped this tick or the one
	/// before.
	/// </summary>
	private (CameraObject Camera, long Tick)? _stepped;

	public MapObjectUse(GameState game, MenuText text, IMapObjectHost host)
	{
		_game = game;
		_text = text;
		_host = host;

		PlayerRadius = 0.5f;
	}

	private FlagNetwork Flags => _game.Flags;
	private Party Party => _game.Party;

	/// <summary>The focused camera the camera objects drive.</summary>
	public FollowCamera? Camera { get; set; }

	/// <summary>The party's collision radius.</summary>
	public float PlayerRadius { get; set; }

	/// <summary>The camera object that steered the view on this tick or the one before, if any.</summary>
	public CameraObject? CurrentCamera =>
		_stepped is (var camera, var tick) && tick + 1 >= _game.Ticker ? camera : null;

	/// <summary>Most candidates a use's reach weighs.</summary>
	public const int MaxCandidates = 16;

	/// <summary>Ticks a container's opening sound plays (three seconds).</summary>
	public const int ContainerSoundTicks = 180;

	/// <summary>Ticks an explosion's sound and shards play (four seconds).</summary>
	public const int ExplosionTicks = 240;

	/// <summary>
	///     The shared blockers a toggle trigger changes.
	/// </summary>
	public CollisionWorld? World { get; set; }

	/// <summary>The popup an action shows over the play, or <c>null</c> when nothing is asking for the controls.</summary>
	public TrekPopup? Popup { get; private set; }

	private Action? _onClose;
	private Action<int>? _onChoose;

	// Gates and writes go through the shared flag network.

	private bool Holds(FlagGate? gate) => gate is null || Flags.Holds(gate);

	/// <summary>
	/// A write with Clear clears its flag; any other write sets it. A null write passes a null flag
	/// with a set.
	/// </summary>
	private void Write(FlagWrite? used) => Flags.TrySetAndProcess(used?.Flag, used is null || !used.Clear);

	/// <summary>A control pressed over an open popup, or not taken at all.</summary>
	public bool Press(MenuAction action)
	{
		// With no popup open, no control is taken, and the caller keeps it.
		if (Popup is null) return false;

		switch (action)
		{
			case MenuAction.Accept:
				Accept();
				return true;
			case MenuAction.Back:
				Back();
				return true;
			case MenuAction.Up or MenuAction.Down:
				MoveCursor(MenuActions.Vertical(action));
				return true;
			default:
				return false;
		}
	}

	/// <summary>Accept, or cancel, the open popup; it answers whichever one is open.</summary>
	public void Accept()
	{
		TrekPopup? popup = Popup;
		if (popup is null) return;

		if (popup.Kind == TrekPopupKind.Choice)
		{
			// The choice's callback runs over a popup that is already closed.
			Action<int>? chosen = _onChoose;
			Close();
			chosen?.Invoke(popup.Choices.Cursor);
		}
		else
		{
			// The continuation is read before Close clears it and runs after. That way, a popup it
			// shows, such as a passage's next step, is not wiped by the close.
			Action? then = _onClose;
			Close();
			then?.Invoke();
		}
	}

	/// <summary>Back takes a choice as nothing chosen; any other popup answers it as though chosen.</summary>
	public void Back()
	{
		// Back on a choice never runs its callback. On a message it runs the continuation, so a
		// found passage still carries on.
		TrekPopup? popup = Popup;
		if (popup is not null && popup.Kind == TrekPopupKind.Choice) Close();
		else Accept();
	}

	/// <summary>Moves the open choice's cursor by the wheel's ticks; does nothing of another popup.</summary>
	public void MoveCursor(int by) => Popup?.Choices.Move(by);

	/// <summary>Shows a message, and runs nothing when it is read.</summary>
	public void Tell(string text) => Show(TrekPopup.Message(text, 150));

	private void Close()
	{
		// Both callbacks are cleared so a stale one can never answer a later popup.
		Popup = null;
		_onClose = null;
		_onChoose = null;
	}

	private void Show(TrekPopup popup, Action? then = null)
	{
		// A new popup drops the previous one's callbacks without running them.
		Popup = popup;
		_onClose = then;
		_onChoose = null;
	}

	/// <summary>
	///     Takes the object a use will reach for: of those within reach, the one weighed nearest and
	///     most ahead along the heading.
	/// </summary>
	public MapObject? Reach(LoadedMap map, Vector3 at, Vector2 heading, float radius,
		(MonsterPartyObject Body, Vector3 FootFlat, float SpriteHalf)? body = null)
	{
		// With a grid, only objects listed in the cell at the position are considered; without
		// one, every object on the map is.
		IEnumerable<MapObject> candidates =
			map.Record.Grid is { } grid ? grid.At(at).Select(i => map[i]).OfType<MapObject>() : map.Objects;

		// The body, when given, goes first, unfiltered, with its sprite half-width standing in for
		// its distance. The rest take one fewer place, so the total never exceeds MaxCandidates.
		IReadOnlyList<(MapObject Object, Vector3 Position, float Distance)> found =
		[
			.. body.HasValue
				? new[] { (body.Value.Body as MapObject, body.Value.FootFlat, body.Value.SpriteHalf) }
				: [],
			.. candidates
				.Where(o => !o.Tangible && map.IsActive(o.Index) && InReach(map, o, at, radius))
				.Take(MaxCandidates - (body is null ? 0 : 1))
				.Select(o => (o, o.Position, Vector3.Distance(o.Position, at))),
		];

		// With none or one candidate there is nothing to weigh, and the division by the farthest
		// distance is never reached.
		if (found.Count <= 1) return found.Count == 0 ? null : found[0].Object;

		// The farthest candidate sets the scale, so the nearness term runs from 0 for the farthest
		// to 1 at the standing point.
		float given = found.Max(c => c.Distance);
		MapObject? best = null;
		var sent = 0f;
		var standAt = new Vector2(at.X, at.Z);

		foreach ((MapObject candidate, Vector3 position, float distance) in found)
		{
			var toward = new Vector2(position.X, position.Z) - standAt;
			toward = SafeNormalize.Of(toward);

			// Nearness and aheadness each score 0 to 1 and are summed. With a unit heading and the
			// farthest candidate at 4, one at 2 straight ahead scores 0.5 + 1 = 1.5, and one at 4
			// straight behind scores 0 + 0 = 0.
			float coverage = (given - distance) / given + (Vector2.Dot(toward, heading) + 1) * 0.5f;
			// A tie goes to the later candidate. Because sent starts at 0, the first candidate is
			// always taken.
			if (sent > coverage) continue;

			best = candidate;
			sent = coverage;
		}

		return best;
	}

	// Containers are in reach by their own reach plus the party's radius, while usable; teleporters,
	// triggers and dialogues by their radius, while enabled; save points by their radius.
	private bool InReach(LoadedMap map, MapObject o, Vector3 at, float radius)
	{
		float distance = Vector3.Distance(o.Position, at);

		if (o is ContainerObject container)
			return distance <= container.Reach + radius && map.Container(o.Index).Usable(Flags);

		if (o is TeleporterObject or TriggerObject or DialogueObject)
			return distance <= o.Radius && Holds(o.Enabled);

		if (o is SavePointObject) return distance <= o.Radius;

		return false;
	}

	/// <summary>
	///     Uses whatever <see cref="Reach" /> picks, by <see cref="Use" />, when no popup is open.
	/// </summary>
	public bool UseNearest(LoadedMap map, Vector3 at, Vector2 heading, float radius,
		(MonsterPartyObject Body, Vector3 FootFlat, float SpriteHalf)? body = null)
	{
		if (Popup is not null || Reach(map, at, heading, radius, body) is not { } o) return false;

		Use(map, o);
		return true;
	}

	/// <summary>The rules an object answers a use by, settled against its kind and its own flags.</summary>
	public void Use(LoadedMap map, MapObject o)
	{
		switch (o)
		{
			case ContainerObject container:
				Loot(map, container);
				break;
			case TeleporterObject teleporter:
				UseTeleporter(map, teleporter);
				break;
			case DialogueObject dialogue:
				_host.StartScript(map, dialogue);
				break;
			case TriggerObject trigger:
				Trigger(map, trigger);
				break;
			case MonsterPartyObject party:
				_host.Talk(map, party);
				break;
		}
	}

	/// <summary>
	///     What an onfoot tick does under its party's feet: the cameras it drives, and the tangible
	///     teleporters, triggers and dialogues it overlaps.
	/// </summary>
	public void Touch(LoadedMap map, Vector3 at)
	{
		TouchCameras(map, at);

		IEnumerable<MapObject> candidates =
			map.Record.Grid is { } grid ? grid.At(at).Select(i => map[i]).OfType<MapObject>() : map.Objects;

		foreach (MapObject o in candidates)
		{
			// Touch only takes tangible objects, while Reach only takes intangible ones, so no
			// object answers both.
			if (!o.Tangible || !map.IsActive(o.Index) || Vector3.Distance(o.Position, at) > o.Radius) continue;
			if (!Holds(o.Enabled)) continue;
			// While a popup is open, only triggers fire. A teleporter or dialogue ends the tick at
			// the first one met, but triggers let the loop go on, so several may fire.
			if (Popup is not null && o is not TriggerObject) continue;

			switch (o)
			{
				case TeleporterObject teleporter:
					_host.Teleport(map, teleporter);
					return;
				case TriggerObject trigger:
					Trigger(map, trigger);
					break;
				case DialogueObject dialogue:
					_host.StartScript(map, dialogue);
					return;
			}
		}
	}

	/// <summary>Steps the trodden camera object while its hold lasts.</summary>
	public void StepCameras(Vector3 at)
	{
		// A zero count means no hold. A tread sets it to TreadCameraTicks and each step spends
		// one.
		if (_treadTicks == 0) return;
		_treadTicks--;

		// The stored position is world-based, and Step wants it relative to the map's origin,
		// which it adds back when driving the camera.
		if (_trodden is (var map, var camera)) Step(map, camera, at - map.Origin);
	}

	/// <summary>The driven camera and its hold cease, as a warp or a new area's camera cuts them short.</summary>
	public void ClearCameras()
	{
		_trodden = null;
		_treadTicks = 0;
	}

	/// <summary>
	///     Drives the view by the camera object at the index for a second, if it is an active one.
	/// </summary>
	public void TreadCamera(LoadedMap map, int index)
	{
		if (map.IsActive(index) && map[index] is CameraObject camera)
			TreadCamera(map, camera);
	}

	private void TreadCamera(LoadedMap map, CameraObject camera)
	{
		_trodden = (map, camera);
		_treadTicks = TreadCameraTicks;
	}

	/// <summary>
	///     A map object the party treads on: a camera object drives the view for a while; otherwise, with
	///     no popup open, a teleporter sends the party on and an enabled dialogue starts its script.
	/// </summary>
	public void Tread(LoadedMap map, int index, Vector3 at)
	{
		// A camera is trodden before the popup check, so the view is driven even while a popup is
		// open.
		if (map.IsActive(index) && map[index] is CameraObject camera)
		{
			TreadCamera(map, camera);
			return;
		}

		if (Popup is not null || !map.IsActive(index) || map[index] is not { } o) return;

		switch (o)
		{
			case TeleporterObject teleporter:
				_host.Teleport(map, teleporter);
				break;
			case DialogueObject dialogue when Holds(o.Enabled):
				_host.StartScript(map, dialogue);
				break;
		}
	}

	/// <summary>
	///     Steps every camera object in the grid cell at the party's feet.
	/// </summary>
	public void TouchCameras(LoadedMap map, Vector3 at)
	{
		if (Camera is null || map.Record.Grid is not { } grid) return;

		foreach (int index in grid.At(at))
			if (map[index] is CameraObject camera)
				Step(map, camera, at);
	}

	private void Step(LoadedMap map, CameraObject camera, Vector3 at)
	{
		if (Camera is null || !map.IsActive(camera.Index) ||
			Vector3.Distance(at, camera.Position) > camera.Radius) return;

		map.CameraMove(camera).Step(Camera, map.Origin + at, PlayerRadius, _game.Ticker);
		_stepped = (camera, _game.Ticker);
	}

	/// <summary>A trigger's reaction to its trigger: what sets off its effect, by its kind.</summary>
	public void Trigger(LoadedMap map, TriggerObject trigger)
	{
		switch (trigger.Kind)
		{
			case TriggerKind.SetFlag:
				Flags.TrySetAndProcess(trigger.Flag, true);
				break;
			// An animation request plays on the trigger's linked scene.
			case TriggerKind.Animate when trigger.Request is { } request &&
				map.Linked<SceneObject>(trigger) is { } scene:
				_host.Animate(map, scene, request);
				break;
			// A toggle changes the map's blockers in the collision world.
			case TriggerKind.ChangeCollision when trigger.Toggle is { } to && World is { } cube:
				// By default, every existing toggle bit is kept and none is added.
				cube.ChangeToggles(map.Key, to, trigger.KeepFlags ?? ushort.MaxValue, trigger.AddFlags ?? 0);
				break;
		}

		// The used write runs for every kind, even when a kind's conditions left it doing nothing.
		Write(trigger.Used);
	}

	private void UseTeleporter(LoadedMap map, TeleporterObject o)
	{
		Teleporter teleporter = map.Teleporter(o.Index);

		// The hidden passage is found on its first use, with the popup explaining what was found
		// before carrying on through it.
		if (o.SecretFlag is { } secret && !Flags.IsSet(secret))
		{
			// With the secret flag now set, the re-entry after the popup skips this step and meets
			// the trap, the lock or the teleport.
			teleporter.SecretLevel = 0;
			Flags.TrySetAndProcess(secret, true);
			Show(TrekPopup.Message(_text[379], 150), () => UseTeleporter(map, o));
			return;
		}

		// A passage with a trap still set goes through its Trap popup before used.
		if (teleporter.TrapLevel != 0 && (o.TrapFlag is not { } trap || !Flags.IsSet(trap)))
		{
			TrapMenu(map, o, teleporter.TrapLevel);
			return;
		}

		// A passage with its own lock to pick goes through its Lock popup the same way; so once the
		// trap is dispelled (or sprung), using the passage meets the lock.
		if (teleporter.LockLevel != 0 && (o.LockFlag is not { } locked || !Flags.IsSet(locked)))
		{
			PickLock(map, o, teleporter.LockLevel);
			return;
		}

		_host.Teleport(map, o);
	}

	private void Loot(LoadedMap map, ContainerObject o)
	{
		Container container = map.Container(o.Index);

		// && binds before ||, so any one of these offers nothing: an opened flag that is set, a
		// remembered container, or an exploded flag that is set.
		if (o.Opened is { } opened && Flags.IsSet(opened) ||
			(map.Remembered(_game.Memory, o) || o.Exploded is { } gone && Flags.IsSet(gone)))
		{
			// Already opened or exploded: it offers nothing.
			map.SetActive(o.Index, false);
		}
		else
		{
			// Herbs, spices and gems skip traps and locks altogether.
			if (o.Kind is ContainerKind.Herb or ContainerKind.Spice or
				ContainerKind.Gem)
				Harvest(map, o, container);
			else
			{
				// A custom target is deactivated and its write made before any trap, lock or
				// opening, whichever of those follows.
				if (o.Kind == ContainerKind.Custom)
				{
					// A target goes inactive as it is used.
					map.SetActive(o.Index, false);
					Write(o.Used);
				}

				if (container.TrapLevel != 0)
					TrapMenu(map, o, container.TrapLevel);
				else if (container.LockLevel != 0)
					PickLock(map, o, container.LockLevel);
				else
					Open(map, o, container);
			}
		}
	}

	/// <summary>A plant, gathered rather than opened.</summary>
	private void Harvest(LoadedMap map, ContainerObject o, Container container)
	{
		ItemPile leaves = container.Harvest(map.HarvestShare, Flags, _game.Items);

		SceneObject? cluster = map.Linked<SceneObject>(o);

		// It stays while its presence flags hold and it is not remembered; its linked scene goes with it.
		bool lasting = MapObjectPresence.There(o, Flags.IsSet) && !map.Remembered(_game.Memory, o);
		map.SetActive(o.Index, lasting);

		if (cluster is not null)
		{
			map.SetActive(cluster.Index, lasting);
			_host.Changed(map, cluster);
		}

		// Once remembered, the next use finds it remembered in Loot and only deactivates it.
		if (lasting)
			_game.Memory.Remember(new Memory(MapRecord.VoxelId(map.Record.Id, o.Index), MemoryKind.Opened));

		_host.OpenLoot(leaves, 0);
	}

	private void Open(LoadedMap map, ContainerObject o, Container container)
	{
		(ItemPile loot, var gold) = container.Open(Flags, _game.Items,
			id => _game.Plugins.Get<LootRecord>(id), _game.Random.Loot);

		// Its linked scene shows it opened, or goes for a target.
		SceneObject? scene = map.Linked<SceneObject>(o);
		if (scene is not null)
		{
			if (o.Kind == ContainerKind.Custom) map.SetActive(scene.Index, false);
			else map.SetLook(scene.Index, ContainerLook.Opened);
			_host.Changed(map, scene);
		}

		if (o.Kind != ContainerKind.Custom)
			_host.Sound(new OneShot(_game.Sounds.Containers.ElementAtOrDefault((int)o.Kind), ContainerSoundTicks));

		map.SetActive(o.Index, false);

		// Without an opened flag of its own, it is remembered as opened, unless it has already exploded.
		if (o.Opened is null && (o.Exploded is not { } wrecked || !Flags.IsSet(wrecked)))
			_game.Memory.Remember(new Memory(MapRecord.VoxelId(map.Record.Id, o.Index), MemoryKind.Opened));

		// The gold is added even when a popup follows.
		Party.Gold += (uint)gold;

		if (loot.Stacks.Count == 0)
		{
			// No items: only the gold is told, with its sound.
			_host.Sound(new OneShot(_game.Sounds.GoldGained, 300));
			Show(TrekPopup.Message(_text.Format(482, gold), 150));
		}
		else
		{
			// The items and the gold are shown as loot.
			_host.OpenLoot(loot, gold);
		}
	}

	private void TrapMenu(LoadedMap map, MapObject o, int level)
	{
		// Levels 0 to 2 take the first phrase, 3 to 5 the second, and 6 or more the third. For
		// example, a level-4 trap reads with the middle one.
		string levelPhrase = _text[level < 3 ? 430 : level < 6 ? 431 : 432];
		// This sets the popup directly rather than through Show, because Show would clear the
		// choice callback set just below.
		Popup = TrekPopup.Choice(MenuText.Fill(_text[433], levelPhrase), ContainerSoundTicks, 10,
			TrekPopup.PaleGreen, [_text[428], _text[427]]);
		_onClose = null;
		_onChoose = choice =>
		{
			// Only the first option disarms. Any other choice, or Back, leaves the trap set and
			// the object unused.
			if (choice == 0) Disarm(map, o, level);
		};
	}

	private void Disarm(LoadedMap map, MapObject o, int level)
	{
		Lcg random = _game.Random.World; // a disarm is a change in the world, and reproducible

		// A container disarms itself; a passage's trap is spent whatever comes of the attempt.
		IReadOnlyList<(Character Who, int Lost)>? damage;
		if (o is ContainerObject container)
			damage = DisarmContainer(map, o, container, random);
		else
		{
			map.Teleporter(o.Index).TrapLevel = 0;
			// The passage's trap is cleared before the roll, so the next use does not meet it
			// whether the disarm held or not.
			damage = Containers.Disarm(Party, level, random) ? null : Containers.TrapDamage(Party, level, random);
		}

		// No damage means the trap was disarmed, and either kind then goes on to be used.
		if (damage is null)
		{
			Show(TrekPopup.Message(_text[429], 120), () => AfterTrap(map, o));
			return;
		}

		var lines = new List<string> { _text[435] };
		lines.AddRange(damage.Select(h => _text.Format(434, h.Who.Name, h.Lost)));

		// A passage is used again once the Damage popup has closed.
		Show(TrekPopup.Damage(string.Join('\n', lines)), o is TeleporterObject ? () => AfterTrap(map, o) : null);
	}

	private IReadOnlyList<(Character Who, int Lost)>? DisarmContainer(
		LoadedMap map, MapObject o, ContainerObject container, Lcg random)
	{
		var damage = map.Container(o.Index).Disarm(Party, Flags, random);

		if (damage is not null)
		{
			// The trap goes off and wrecks the container.
			if (map.Linked<SceneObject>(container) is { } scene)
			{
				map.SetLook(scene.Index, ContainerLook.Destroyed);
				_host.Changed(map, scene);
			}

			map.SetActive(o.Index, false);
			_host.Explode(map.Origin + container.Position);

			if (_game.Sounds is { Explosions.Count: > 0 } sounds)
				_host.Sound(new OneShot(sounds.Explosions[(int)RandomExtensions.Below(_game.Random.Cosmetic,
					(uint)sounds.Explosions.Count)], ExplosionTicks));
		}

		return damage;
	}

	private void AfterTrap(LoadedMap map, MapObject o)
	{
		// A teleporter may mark the passage disarmed, free of its trap on its next use.
		if (o is TeleporterObject teleporter && teleporter.DisarmFlag is { } spent)
			Flags.TrySet(spent, true);

		// It has taken the trap; using it now goes through as normal.
		Use(map, o);
	}

	private void PickLock(LoadedMap map, MapObject o, int level)
	{
		// The thief is named in every message but the one for no one able.
		Character thief = Party.MostSkilled(Skill.Thief);

		LockResult tried = o is ContainerObject
			? map.Container(o.Index).PickLock(Party)
			: Containers.PickLock(Party, level);

		string message;

		switch (tried)
		{
			case LockResult.Picked:
				message = _text.Format(453, thief.Name);
				break;
			case LockResult.NoOne:
				message = _text[447];
				break;
			case LockResult.TooTired:
				message = _text.Format(452, thief.Name);
				break;
			case LockResult.Try:
				message = _text.Format(451, _text[449], thief.Name);
				break;
			case LockResult.Pick:
				message = _text.Format(451, _text[450], thief.Name);
				break;
			default:
				message = _text.Format(451, _text[448], thief.Name);
				break;
		}

		// Only a picked lock carries a continuation; every other result just tells.
		if (tried != LockResult.Picked)
		{
			Show(TrekPopup.Message(message, 150));
		}
		else
		{
			Teleporter? teleporter = map.Teleporter(o.Index);
			if (teleporter is not null) teleporter.LockLevel = 0;

			// The continuation uses the object again, which re-checks it from the top.
			Show(TrekPopup.Message(message, 150), () =>
			{
				// A passage's lock, picked before used, may also mark it lockpicked, free of its lock
				// on its next use.
				if (o is TeleporterObject p && p.PickedFlag is { } spent) Flags.TrySet(spent, true);
				Use(map, o); // it is no longer locked; using it now goes through as normal
			});
		}
	}
}
