/*
 * Ticks a trek over the small plugin game through a GameSession and checks what a player meets. It
 * covers walking against collision and across chunks, chests and locks, a gate that works and one
 * that doesn't, the merchant's conversation, the clock, weather and sky, and a save that loads
 * back where it was made. Positions are set directly with StandAt, relative to A01's corner, and
 * then a few ticks are walked so the trek reacts. The constructor begins the trek and swaps in
 * Stride before any tick, so the distance walked per tick is fixed.
 */
using System.Numerics;
using DRADALIA.Core;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Tests.Core;

public sealed class TrekTests : IDisposable
{
    private readonly SmallGame _small = new();
    private readonly TrekHost _host = new();
    private readonly GameSession _session;
    private readonly TrekLoop _trek;

    public TrekTests()
    {
        // A particle head is given so the rain's emitters can be counted, and saves go to the
        // plugin folder itself.
        _session = new GameSession(_small.NewGame(), new SessionShell(_host, _host, new Settings(), _small.Folder, new StickRepeat(), Particles: new ParticleHead()));
        _trek = _session.BeginTrek(_host);
        _trek.PlayerAnimation = new Stride();
    }

    public void Dispose() => _small.Dispose();

    /// <summary>The walk's root motion: a stride a tick while the body is asked to move.</summary>
    private sealed class Stride : IRootMotion
    {
        /// <summary>
        /// 0.1 units a tick whenever a request is made, none when the request is 0.
        /// </summary>
        public float Tick(int request) => request == 0 ? 0 : 0.1f;
    }

    private Vector3 Player => _trek.Player.Sphere.Position;
    /// <summary>
    /// Chunk row 1, column 1 of 64-unit cells starts at x 64, z 64.
    /// </summary>
    private static readonly Vector3 A01 = new(64, 0, 64);

    private void Walk(int ticks, Vector2 stick = default)
    {
        // Every tick must come back as a trek step; anything else fails the walk.
        for (var i = 0; i < ticks; i++)
            Assert.Equal(SessionStep.Trek, _session.Step(() => new PlayerInput(stick)));
    }

    [Fact]
    public void A_session_begun_on_the_plugin_steps_the_trek()
    {
        var clock = _session.Game.Clock.Time;
        Walk(30);
        // Play time counts ticks: 30 walked, 30 played.
        Assert.Equal(30u, _session.Game.PlayTime);
        Assert.True(_session.Game.Clock.Time > clock);
        // The new game's start, local [8, 8], lies in A01.
        Assert.Equal("A01", _trek.Chunks.ChunkAt(Player)!.Name);
    }

    [Fact]
    public void Walking_ahead_stops_at_the_wall()
    {
        // Here the stick carries the player toward lower z, from z 72 to the wall; 200 ticks at
        // 0.1 could cover 20 units, far more than the 6 needed.
        Walk(200, new Vector2(0, 1));
        Assert.InRange(Player.Z, 66f, 67f); // the wall stands at z = 64 + 2
        // x stays at the start's 64 + 8.
        Assert.Equal(72f, Player.X, 0.01f);
    }

    /// <summary>
    /// Places the sphere relative to A01's corner at height 0.5, skipping the walk there.
    /// </summary>
    private void StandAt(float x, float z) => _trek.Player.Sphere.Position = A01 + new Vector3(x, 0.5f, z);

    [Fact]
    public void Walking_on_across_chunks_streams_the_chunks_about_the_party()
    {
        // A03, two columns from A01, is not loaded at the start.
        Assert.DoesNotContain("A03", _trek.Chunks.All.Select(c => c.Entry.Name));
        StandAt(8, 63.5f); // at A01's edge with A02
        Walk(40, new Vector2(0, 1)); // turning about, then on into A02
        // Once the player is in A02, the A03 chunk beside it has been streamed in.
        Assert.Contains("A03", _trek.Chunks.All.Select(c => c.Entry.Name));
        StandAt(8, 127.5f); // on at A02's edge with A03
        Walk(10, new Vector2(0, 1));
        Assert.Equal("A03", _trek.Chunks.ChunkAt(Player)!.Name);
        Assert.Null(_trek.LastRescue);
    }

    [Fact]
    public void A_chest_used_opens_and_hands_over_its_gold_and_item()
    {
        // Within a unit of chest 0 at local (8, 6).
        StandAt(8, 7);
        Assert.Equal(PressOutcome.Used, _trek.Press(MenuAction.Accept));
        var loot = Assert.IsType<Transition.OpenLoot>(Assert.Single(_host.Transitions));
        Assert.Equal((25, "Old key"), (loot.Gold, loot.Loot.Stacks.Single().Item.Name));
        // 100 starting gold plus the chest's 25.
        Assert.Equal(125u, _session.Game.Party.Gold);
        Assert.Equal(PressOutcome.Ignored, _trek.Press(MenuAction.Accept)); // it is empty now
    }

    [Fact]
    public void A_locked_chest_is_picked_then_opened()
    {
        // Next to the locked chest at local (20, 8).
        StandAt(20, 9);
        Assert.Equal(PressOutcome.Used, _trek.Press(MenuAction.Accept));
        Assert.NotNull(_trek.Use.Popup); // "picked"
        // Picking the lock hands over nothing yet.
        Assert.Equal(100u, _session.Game.Party.Gold);
        Assert.Equal(PressOutcome.Taken, _trek.Press(MenuAction.Accept));
        // The next Accept opens the chest for its 5 gold.
        Assert.Equal(105u, _session.Game.Party.Gold);
    }

    [Fact]
    public void Stepping_on_the_gate_takes_the_party_to_the_next_chunk()
    {
        // On the gate at local (40, 8); a few ticks with no input carry the party through.
        StandAt(40, 8);
        Walk(20);
        Assert.Equal(1, _host.Arrivals);
        Assert.Equal("A02", _trek.Chunks.ChunkAt(Player)!.Name);
        // The party keeps its local (40, 8), now inside A02, whose corner is at x 64, z 128.
        Assert.Equal(new Vector2(64 + 40, 128 + 8), new Vector2(Player.X, Player.Z));
    }

    [Fact]
    public void Talking_to_the_merchant_walks_his_script_to_the_chosen_shop()
    {
        // Within the merchant's radius of 2 around local (30, 8).
        StandAt(30, 9);
        Assert.Equal(PressOutcome.Used, _trek.Press(MenuAction.Accept));
        Assert.Equal("Welcome.", _trek.Conversation!.Runner.Page!.Line.Text);
        // Moves from the Welcome line to node 1's menu.
        _trek.Press(MenuAction.Accept);
        Assert.Equal(["Farewell.", "Your wares?"], _trek.Conversation.Runner.Page!.Choices.Select(c => c.Text));
        // Down then Accept picks the second choice, the shop.
        _trek.Press(MenuAction.Down);
        _trek.Press(MenuAction.Accept);

        Assert.Null(_trek.Conversation);
        var shop = Assert.IsType<Transition.OpenShop>(Assert.Single(_host.Transitions)).Shop;
        Assert.Equal("Rope", shop.Stock.Stacks.Single().Item.Name);
        // Flag 3 stays unset, since only the Farewell line sets it.
        Assert.False(_session.Game.Flags.IsSet(RecordId.Decimal("flag", 3)));
    }

    [Fact]
    public void The_clock_weather_and_sky_move_on()
    {
        var game = _session.Game;
        var sky = _trek.Zone.Sky;
        Walk(1);
        var noon = sky.Colors;
        Assert.True(sky.Applied);
        // The new game's clock starts in the afternoon, and the weather on A01's dry ground is
        // clear.
        Assert.Equal((PartOfDay.Afternoon, WeatherKind.Clear), (game.Clock.Date.PartOfDay, game.Weather.Kind));

        game.Lapse(6);
        Walk(1);
        // After Lapse(6) and one more tick it is evening, and the sky's colours have moved on from
        // noon's.
        Assert.Equal(PartOfDay.Evening, game.Clock.Date.PartOfDay);
        Assert.NotEqual(noon, sky.Colors);

        StandAt(40, 8); // through the gate, onto A02's wet ground
        Walk(30);
        // A02's terrain has precipitation 100 and scale 0.5, so it rains at intensity 0.5.
        Assert.Equal((Precipitation.Rain, 0.5f), (game.Weather.Precipitation, game.Weather.Intensity));
        // The falling intensity is somewhere between 0.1 and 0.5 after the 30 ticks rather than
        // already at the full 0.5.
        Assert.InRange(game.Weather.FallIntensity, 0.1f, 0.5f);
        Assert.True(sky.State is { Changing: true, Change: > 0 }); // fading to the rain's sky
        Assert.Equal(2, _trek.Zone.Particles!.EmittersInUse); // the rain's drops and their splashes
    }

    [Fact]
    public void A_lock_beyond_the_thief_stays_shut_by_how_far_and_a_tired_or_missing_thief_picks_none()
    {
        var party = _session.Game.Party; // Alaron, a thief of 3
        // For a thief of 3, lock levels 3, 6, 9 and 10 each give a different answer, and none of
        // them picks the lock.
        Assert.Equal([LockResult.Try, LockResult.Pick, LockResult.Open, LockResult.FarBeyond],
            new[] { 3, 6, 9, 10 }.Select(level => Containers.PickLock(party, level)));
        Assert.Equal(LockResult.Picked, Containers.PickLock(party, 1)); // 7 of his 10 stamina
        Assert.Equal(LockResult.TooTired, Containers.PickLock(party, 1));
        // A party with no members has no one to pick the lock.
        Assert.Equal(LockResult.NoOne, Containers.PickLock(new Party(_session.Game.Items, null), 1));
    }

    [Fact]
    public void A_ball_against_a_flagged_edge_is_pushed_off_the_edge()
    {
        var world = new CollisionWorld();
        // One triangle at the origin whose edge from A to B, along x, carries the EdgeAB flag.
        world.Add(default, [new CollisionTriangle(Vector3.Zero, new(10, 0, 0), new(0, 0, -10), 11, CollisionRole.Normal, CollisionFlags.EdgeAB)], Vector3.Zero);
        // The ball sits 0.6 past that edge on +z, outside the triangle, sinking slowly.
        var ball = new CollisionSphere { Position = new(3, 0.5f, 0.6f), Velocity = new(0, -0.01f, 0), Radius = 1 };
        SpherePhysics.Step(world, ball);
        Assert.Equal(1f, new Vector2(ball.Position.Y, ball.Position.Z).Length(), 2); // a radius off the edge along x
    }

    [Fact]
    public void A_gate_to_a_chunk_no_plugin_has_says_so_and_leaves_the_party()
    {
        // On the broken gate at local (50, 8), whose destination names chunk row 9, column 9.
        StandAt(50, 8);
        Walk(20);
        Assert.Contains("Broken gate", Assert.IsType<Transition.Say>(Assert.Single(_host.Transitions)).Text);
        Assert.Equal("A01", _trek.Chunks.ChunkAt(Player)!.Name);
        // With no arrival, the party stays where it was.
        Assert.Equal(0, _host.Arrivals);
    }

    [Fact]
    public void A_game_saved_in_another_chunk_loads_back_there_without_the_opening_and_its_chest_stays_empty()
    {
        StandAt(8, 7);
        // Empties chest 0 before saving.
        _trek.Press(MenuAction.Accept);
        StandAt(40, 8); // through the gate to A02
        Walk(20);
        var place = Player;

        // The save goes through Serialize and Parse into a new game; Opening is set so the test
        // can show that only a new game's start plays the opening.
        var session = new GameSession(GameState.Load(_small.Plugins, SaveFile.Parse(SaveFile.Serialize(_session.Game.Save())))) { Opening = true };
        var trek = session.BeginTrek(new TrekHost());
        Assert.Equal(place, trek.Player.Sphere.Position);
        Assert.Equal("A02", trek.Chunks.ChunkAt(place)!.Name);
        Assert.Null(session.Cinematic); // game.started is a new game's
        trek.Player.Sphere.Position = A01 + new Vector3(8, 0.5f, 7);
        // The chest opened before saving stays empty after loading, and the gold is still 125.
        Assert.Equal(PressOutcome.Ignored, trek.Press(MenuAction.Accept));
        Assert.Equal(125u, session.Game.Party.Gold);
    }
}
