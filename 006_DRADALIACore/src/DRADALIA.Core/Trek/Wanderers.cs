using System.Numerics;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Trek;

/// <summary>
/// The inputs to one tick: the collision world, where the player is, what the player is doing,
/// and how well they sneak.
/// </summary>
internal readonly record struct WanderTick(
    CollisionWorld World,
    Vector3 Player,
    int PlayerRequest,
    float Sneak,
    float FogTime,
    IRandom Random
);

/// <summary>
/// What a body can tell it has been seen in metres: walking, sneaking, running, the most,
/// and everything else; and <see cref="For"/> picks out which of those a sight request falls under.
/// </summary>
/// <remarks>
/// <paramref name="Sneak"/> scales the sneaking and other ranges: <c>1 - 0.8 * min(skill / 10, 1)</c>
/// for the party's best sneak.
/// </remarks>
public readonly record struct NoticeRanges(float Walking, float Sneak)
{
    /// <summary>
    /// With Walking 10 and Sneak 0.5 this gives Running 15, Most 20, Sneaking 3 and Other 2.75.
    /// </summary>
    public float Running => Walking * 1.5f;
    public float Most => Walking * 2f;
    public float Sneaking => Walking * 0.6f * Sneak;
    public float Other => Walking * 0.55f * Sneak;

    /// <summary>Which range a sight request falls under.</summary>
    public float For(int request) => request switch
    {
        Body.Run => Running,
        Body.Walk => Walking,
        Body.Sneak => Sneaking,
        _ => Other
    };

    /// <summary>The factor the player's stealth puts on the sneaking ranges; 0 when no one in the party is found.</summary>
    public static float SneakFor(Party? party)
    {
        var skilled = party?.MostSkilled(Skill.Stealth);
        // With skill 5 the factor is 1 - 0.5 * 0.8 = 0.6, and from skill 10 up it bottoms out at
        // 0.2. A missing party gives 0, which makes the Sneaking and Other ranges zero.
        return skilled is null ? 0f
            : 1f - MathF.Min(skilled.Skills.Modified(Skill.Stealth) / 10f, 1f) * 0.8f;
    }
}

/// <summary>
/// The bodies that roam: one per monster-party record whose home is a roaming wander node, built in the
/// order the records give them up, and stepped in that order every frame.
/// </summary>
public sealed class Wanderers
{
    /// <summary>The body cap in the original.</summary>
    public const int OriginalLimit = 39;

    /// <summary>Perception of a body with no entity record.</summary>
    public const int DialoguePerception = 10;

    /// <summary>How far past the body's size a player may stand and still be reached.</summary>
    public const float TalkMargin = 0.5f;

    /// <summary>How far above or below the body a player may stand and still be reached.</summary>
    public const float TalkHeight = 2f;

    /// <summary>How far from the aim a body is still stepped.</summary>
    public float Reach { get; set; } = 30f;

    /// <summary>Reach for an object more than a metre off.</summary>
    public const float FarReach = 100f;

    /// <summary>The reach for an object at the given distance.</summary>
    public static float ReachFor(float objectDistance) => objectDistance > 1f ? FarReach : 30f;

    /// <summary>The movement mode the bodies step with.</summary>
    public MovementMode Movement { get; set; }

    /// <summary>
    /// Roster order fixes stepping order and crowd indices, and it holds bodies from every loaded
    /// map at once.
    /// </summary>
    private readonly List<Wanderer> _all = new();

    public IReadOnlyList<Wanderer> All => _all;

    /// <summary>
    /// Builds a body for every group in <paramref name="map"/> that is active, not beaten and
    /// homed on a roaming wander node, and leaves them where they were put.
    /// </summary>
    public IReadOnlyList<Wanderer> Load(LoadedMap map, float cellSize, CollisionWorld world, MapObjectMemory memory, IRandom? random = null)
    {
        // Holds only the bodies built by this call, while the roster keeps growing across loads.
        var now = new List<Wanderer>();
        foreach (var party in map.Objects.OfType<MonsterPartyObject>())
        {
            if (!map.IsActive(party.Index)) continue;
            var id = new Memory(MapRecord.VoxelId(map.Record.Id, party.Index), MemoryKind.Beaten, 0);
            // A party recorded as beaten on this map never gets a body again.
            if (memory.Find(id) is not null) continue;
            // The home must resolve to a wander node on this same map.
            if (party.Home is not { } home || map[MapRecord.IndexOf(home)] is not WanderNodeObject start) continue;
            if ((start.Flags & WanderFlags.Move) == 0) continue;
            if (Plugins.TryGet<DbRecord>(party.Entity)?.Body is not { } body) continue;

            var at = map.Origin + party.Position;
            var mover = Body.Spawn(world, at, body, random, at.Y);
            mover.Bounds = Body.ChunkBounds(map.Origin, cellSize);
            var entity = party.Entity.Type == "entity" ? Plugins.TryGet<EntityRecord>(party.Entity) : null;
            // Parties whose entity is not of type "entity" fall back to the fixed perception.
            var perception = entity?.Perception ?? DialoguePerception;
            var wanderer = new Wanderer(map, party, body, mover, perception)
            {
                Sounds = entity?.Sounds
            };
            wanderer.Take(start);
            wanderer.Resume();
            _all.Add(wanderer);
            now.Add(wanderer);
        }
        return now;
    }

    /// <summary>Whether the player stands close enough to the nearest body to meet it.</summary>
    public static bool Reaches(Wanderer nearest, float distance, CollisionSphere player)
        => (nearest.Party.Flags & PartyFlags.Silent) == 0
           && distance <= nearest.Body.ScaledRadius + player.Radius + TalkMargin
           && MathF.Abs(player.Position.Y - nearest.Body.Sphere.Position.Y) < TalkHeight;

    /// <summary>The body of a party on a map, if it roams.</summary>
    public Wanderer? Of(LoadedMap map, MonsterPartyObject party)
        => _all.FirstOrDefault(w => w.Map == map && w.Party == party);

    public void Free(Wanderer wanderer) => _all.Remove(wanderer);

    /// <summary>Drops every body of a map and gives them back.</summary>
    public IReadOnlyList<Wanderer> Unload(LoadedMap map)
    {
        var gone = _all.Where(w => w.Map == map).ToList();
        // The matching bodies are copied by ToList before removal; a lazy Where would be empty
        // once RemoveAll has run.
        _all.RemoveAll(w => w.Map == map);
        return gone;
    }

    public void Clear() => _all.Clear();

    private PluginSet Plugins;
    public Wanderers(PluginSet plugins) => Plugins = plugins;

    /// <summary>The animation byte of the player's request when a body last noticed them.</summary>
    public int NoticedAs { get; private set; }

    /// <summary>
    /// The crowd pushed each step: the player first at full scale, then each body in table order
    /// at its own scale. The member list is kept across frames so its capacity settles at the roster's size.
    /// </summary>
    private readonly List<CrowdMember?> _crowd = new();

    public (Wanderer? Target, float Movement) Step(CollisionWorld world, CollisionSphere player, Vector3 playerStart, ChunkKey? playerChunk, Vector3 aim, Func<Wanderer, IRootMotion> animation)
    {
        _crowd.Clear();
        _crowd.Add(new CrowdMember(player, 1f, playerChunk));
        foreach (var one in _all)
            _crowd.Add(new CrowdMember(one.Body.Sphere, one.Body.Scale, one.Map.Key));
        // Index 0 of the crowd is always the player, so a nonzero result names the body at that
        // index minus one in the roster.
        var (over, movement) = Crowd.Push(_crowd, 0, playerStart);

        for (var i = 0; i < _all.Count; i++)
        {
            var body = _all[i].Body;
            // A body beyond Reach of the aim is neither stepped nor pushed this frame, but it
            // stays in the crowd and can still be pushed against.
            if (!body.Near(aim, Reach)) continue;   // out of reach this frame
            var before = body.Sphere.Position;
            body.Movement = Movement;
            body.Step(world, animation(_all[i]));
            // The body's crowd index is i + 1 because the player holds index 0; the position from
            // before its step is passed so the push can tell how far it moved.
            Crowd.Push(_crowd, i + 1, before);
        }
        // Over is a crowd index, so subtracting one turns it into a roster index.
        return over > 0 ? (_all[over - 1], movement) : (null, movement);
    }

    public IReadOnlyList<Wanderer> Tick(CollisionWorld world, Vector3 player, int playerRequest, Party? party, IRandom random, float fogTime = 0f)
    {
        var noticing = new WanderTick(world, player, playerRequest, NoticeRanges.SneakFor(party), fogTime, random);
        List<Wanderer>? oneOnOne = null;
        foreach (var wanderer in _all)
        {
            var talking = wanderer.Tick(noticing);
            // This is only written when some body noticed the player, so otherwise the last value
            // stays.
            if (wanderer.Noticed) NoticedAs = TrekLoop.AniByte(playerRequest);
            // The list is only allocated once a body starts talking, and quiet ticks share the
            // empty array.
            if (talking) (oneOnOne ??= new List<Wanderer>()).Add(wanderer);   // a converser comes into the vicinity
        }
        return oneOnOne ?? (IReadOnlyList<Wanderer>)Array.Empty<Wanderer>();
    }
}
