using System.Linq;
using System.Numerics;
using DRADALIA.Core.Audio;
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
/// A monster party's body, roaming its map from wander node to wander node.
/// </summary>
public sealed class Wanderer
{
    /// <summary>Five seconds: a player walking past when a group has forgotten them waits this out, never more.</summary>
    public const int GiveUpTicks = 300;

    public const float AmbushDistance = 7f;

    public const float FaceDistance = 3f;

    private const float AmbushSweepRadius = 0.5f;

    public BodyAudio Audio { get; } = new BodyAudio();

    internal Wanderer(LoadedMap map, MonsterPartyObject party, EntityBody look, Body body, int perception)
    {
        Map = map;
        Party = party;
        Look = look;
        Body = body;
        Perception = perception;
        Hunts = party.Dialogue is null;   // a party that can be talked to does not rush the player
        Home = new Vector2(party.Position.X, party.Position.Z) + new Vector2(map.Origin.X, map.Origin.Z);
    }

    /// <summary>What this body sounds like; null keeps the caller's defaults.</summary>
    public BodySounds? Sounds { get; init; }

    public LoadedMap Map { get; }
    public MonsterPartyObject Party { get; }
    public EntityBody Look { get; }
    public Body Body { get; }
    /// <summary>How keenly it notices the player.</summary>
    public int Perception { get; }
    /// <summary>Where it was placed, in world coordinates; what the <c>leash</c> is measured from.</summary>
    public Vector2 Home { get; }
    public bool Hunts { get; private set; }
    /// <summary>How far it may roam from <see cref="Home"/>: the party's radius.</summary>
    public float Leash => Party.Radius;

    /// <summary>The node it last left for; <c>Timer</c> counts to the next choice.</summary>
    public WanderNodeObject? Node { get; private set; }
    public Vector2 Goal { get; private set; }
    /// <summary>The node's wait, set when the node is taken.</summary>
    public ushort Timer { get; internal set; }
    /// <summary>This leg retraces the last one.</summary>
    public bool GoesBack { get; private set; }
    /// <summary>It has seen the player and is running after them.</summary>
    public bool Chasing { get; private set; }
    /// <summary>Told not to notice the player; cleared by <see cref="Resume"/>.</summary>
    public bool Calmed { get; set; }
    /// <summary>It noticed the player on the last tick.</summary>
    internal bool Noticed { get; private set; }
    /// <summary>
    /// What the body has seen as each sight request;
    /// null for a model it has no measurement for, which keeps those its own range.
    /// </summary>
    public NoticeRanges? Ranges { get; private set; }

    /// <summary>Enters a node: clears the previous goal and sets the new one.</summary>
    internal void Take(WanderNodeObject node)
    {
        Node = node;
        Timer = (ushort)node.Wait;
        GoesBack = false;
        Goal = new Vector2(node.Position.X + Map.Origin.X, node.Position.Z + Map.Origin.Z);
        if ((node.Flags & WanderFlags.Rotate) != 0)
            Goal = Vector2.Normalize(new Vector2(Body.Sphere.Position.X, Body.Sphere.Position.Z) - Goal);
    }

    /// <summary>
    /// Heads to the next node: the table's chance against one roll for the fork, then the chosen node's
    /// scatter, only when it is a roaming node.
    /// </summary>
    internal void Choose(IRandom random)
    {
        var node = Node;
        if (node is null) return;
        var roll = random.Float(1f);
        var next = node.Next.Count switch
        {
            0 => (RecordId?)null,
            1 => node.Next[0],
            _ => node.Next[roll < node.Chance ? 1 : 0],
        };
        var chosen = next is { } id ? Map[MapRecord.IndexOf(id)] as WanderNodeObject ?? node : node;
        Take(chosen);
        if ((chosen.Flags & WanderFlags.Move) == 0) return;
        var angle = random.Float(MathF.Tau);
        var spread = random.Float(chosen.Scatter);
        Goal += new Vector2(MathF.Sin(angle), MathF.Cos(angle)) * spread;
    }

    /// <summary>
    /// Sets the way back in. A roaming node walks to within its radius; a node with the
    /// turn flag faces away from the goal.
    /// </summary>
    internal void Resume()
    {
        Calmed = false;
        var node = Node;
        if (node is null) return;
        if ((node.Flags & WanderFlags.Move) != 0
            && Vector2.Distance(new Vector2(Body.Sphere.Position.X, Body.Sphere.Position.Z), Goal) > node.WanderRadius)
            Body.GoTo(Goal, node.WanderRadius, (Party.Flags & PartyFlags.Walks) != 0);
        if ((node.Flags & WanderFlags.Rotate) != 0) Body.Face(-Goal);
    }
    /// <summary>
    /// One tick. A party that talks turns to a player who comes within <see cref="FaceDistance"/>,
    /// and says so. One that hunts notices a player it can see inside the range their gait gives
    /// away, and runs after them until they leave its leash; otherwise it walks its nodes, waiting
    /// out each node's timer once it has got there.
    /// </summary>
    /// <returns>True when a party that talks has the player near.</returns>
    internal bool Tick(WanderTick tick)
    {
        Noticed = false;
        Vector2 here = new(Body.Sphere.Position.X, Body.Sphere.Position.Z);
        Vector2 player = new(tick.Player.X, tick.Player.Z);
        float distance = Vector2.Distance(here, player);

        if (!Hunts)
        {
            if (distance > FaceDistance) { Roam(tick.Random); return false; }
            Body.Face(player - here);
            return true;
        }

        Ranges = new NoticeRanges(Perception, tick.Sneak);
        if (!Calmed && !Chasing && distance <= Ranges.Value.For(tick.PlayerRequest)
            && !SpherePhysics.Sweep(tick.World, Body.Sphere.Position, tick.Player, AmbushSweepRadius, true, out _, out _))
        {
            Noticed = Chasing = true;
            GoesBack = false;
        }

        if (Chasing)
        {
            if (Calmed || Vector2.Distance(player, Home) > Leash)
            {
                Chasing = false;
                GoesBack = true;
                Timer = GiveUpTicks;
                Resume();
                return false;
            }
            Body.GoTo(player, Body.ScaledRadius, false);
            return false;
        }

        Roam(tick.Random);
        return false;
    }

    /// <summary>Once it stands at its goal, counts its timer down, then heads for the next node.</summary>
    private void Roam(IRandom random)
    {
        if (Body.Moving || Body.Held) return;
        if (Timer > 0) { Timer--; return; }
        GoesBack = false;
        Choose(random);
        Resume();
    }
}
