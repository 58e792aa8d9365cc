using System.Numerics;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Trek;

/// <summary>
/// A dialogue as the game holds it while it runs. Wraps a <see cref="ScriptRunner"/> with
/// everything a conversation needs besides the script's own cues: which wanderer is speaking
/// (and so held still), what the party's idle has to be asked each time someone speaks, and what
/// happens to all of that when the conversation ends.
/// </summary>
public sealed class Conversation
{
    /// <summary>The player's motion, asked to face and stand during the talk.</summary>
    private readonly PlayerMotion _player;

    private readonly PluginSet _plugins;

    // Forwards the script's cues and watches its animate cues.
    private readonly Watch _host;

    private Conversation(GameState game, DialogueRecord script, ScriptStart start, IScriptHost host,
                         PlayerMotion player, Wanderer? with)
    {
        _player = player;
        _plugins = game.Plugins;
        // The runner talks to this wrapper, so every animate cue passes through Animate first.
        _host = new Watch(host, Animate);
        With = with;
        Runner = game.RunScript(script, _host, start);
    }

    /// <summary>The script being run.</summary>
    public ScriptRunner Runner { get; }

    /// <summary>The wanderer being talked to (null when the party talk themselves).</summary>
    public Wanderer? With { get; }

    /// <summary>The wanderer's entity, or else the speaker the script ended on.</summary>
    public RecordId? Keeper => With is not null ? With.Party.Entity : Runner.Ending?.Speaker;

    public bool Ended => Runner.Status == ScriptStatus.Ended;

    /// <summary>Whether the backdrop is on.</summary>
    public bool ShowsBackdrop => Runner.Script.Mode is DialogueMode.Sign or DialogueMode.Help;

    /// <summary>Whether the trek frame behind it wants rebuilding.</summary>
    public bool RebuildsTrek => Runner.Script.Mode is DialogueMode.Backdrop or DialogueMode.Sign or DialogueMode.Help;

    /// <summary>Starts conversation on the wanderer the player ran into.</summary>
    public static Conversation? TalkTo(GameState game, Wanderer wanderer, IScriptHost host, PlayerMotion player)
    {
        var map = wanderer.Map;
        var party = wanderer.Party;
        // The call returns null when the party has no dialogue, is silent, or its dialogue does
        // not resolve. Nothing is held or faced in that case.
        if (party.Dialogue is not { } id || (party.Flags & PartyFlags.Silent) != 0
                                         || game.Plugins.TryGet<DialogueRecord>(id) is not { } script) return null;

        var conversation = new Conversation(game, script,
            new ScriptStart(MapObject: MapRecord.VoxelId(map.Record.Id, party.Index)), host, player, wanderer);
        conversation.Runner.Start();
        // Hold needs With, and TalkTo always supplies it.
        conversation.Hold();

        // The two face each other across the ground plane.
        var body = wanderer.Body;
        // The vector's Y component holds world Z. The wanderer faces the negated vector so that
        // the two face each other.
        var toWanderer = new Vector2(body.Sphere.Position.X - player.Sphere.Position.X,
                                      body.Sphere.Position.Z - player.Sphere.Position.Z);
        body.Face(-toWanderer);
        player.Face(toWanderer);

        game.Flags.TrySetAndProcess(party.Used?.Flag, true);
        return conversation;
    }

    /// <summary>Starts a script that does not belong to a wanderer, such as a text event's.</summary>
    public static Conversation Show(GameState game, DialogueRecord script, ScriptStart start, IScriptHost host,
                                    PlayerMotion player)
    {
        var conversation = new Conversation(game, script, start, host, player, null);
        conversation.Runner.Start();

        // Standing is 0, whereas End clears the request to null.
        player.Asked = 0;
        return conversation;
    }

    /// <summary>
    /// Puts both parties back to standing, then passes the press on; when the press is taken, the
    /// current line's speaker is asked to talk.
    /// </summary>
    public void Press(Action advance)
    {
        // Standing comes first, so earlier animations end even when the press is not taken.
        Stand();
        if (_host.Talk.Press(advance)) Ask(Runner.Page?.Line.Speaker, 4);
    }

    /// <summary>Steps the dialogue while it waits on a timer, and keeps the wanderer held and both standing.</summary>
    /// <returns>True if the timer wait ended.</returns>
    public bool Tick()
    {
        bool stepped = false;
        // Only timer waits are stepped here. Other waits advance through Press.
        if (Runner.Wait == ScriptWait.Timer)
        {
            Runner.Step();
            stepped = Runner.Wait != ScriptWait.Timer;
        }
        // Hold and standing are reapplied every tick while a wanderer is present.
        if (With is not null) { Hold(); Stand(); }
        return stepped;
    }

    /// <summary>
    /// Frames the camera on the party and the wanderer.
    /// </summary>
    public void Frame(FollowCamera camera, CollisionWorld world)
    {
        if (With is not null) camera.Frame(world, _player.Sphere.Position, With.Body.Sphere.Position);
    }

    /// <summary>Releases the camera and the wanderer, and clears what the player was asked.</summary>
    public void End(Wanderers wanderers, FollowCamera camera)
    {
        if (With is not null)
        {
            camera.Release(_player.Sphere.Position);
            With.Body.Held = false;
            // A joined partner is freed rather than resumed.
            if (Runner.Ending?.PartnerJoined ?? false) wanderers.Free(With);
            else With.Resume();
        }
        _player.Asked = null;
    }

    /// <summary>A conversation holds the wanderer it is with still.</summary>
    private void Hold()
    {
        // This is only reached when With is set: from TalkTo and from Tick's guard.
        With!.Calmed = true;
        With.Body.Held = true;
    }

    /// <summary>Passes the request to the speaker, the player or the wanderer.</summary>
    private void Ask(RecordId? speaker, int request)
    {
        // Any entity other than Alaron is treated as the wanderer, whichever entity it is.
        if (speaker is not { Type: "entity" } who) return;
        if (who == GameState.Alaron) _player.Asked = request;
        else if (With is not null) With.Body.Request = request;
    }

    /// <summary>Asks the speaker for the request when its actor has a branch for it.</summary>
    /// <returns>True if the request was passed on.</returns>
    private bool Animate(RecordId speaker, int request)
    {
        // This uses the same routing rule as Ask: an entity other than the player needs a wanderer
        // present.
        if (speaker.Type != "entity" || (speaker != GameState.Alaron && With is null)) return false;
        if (_plugins.TryGet<EntityRecord>(speaker)?.Body?.Actor is not { } actorId
            || _plugins.TryGet<ActorRecord>(actorId) is not { } actor) return false;
        // Requests the actor has no branch for return false, so the talk is not marked animated.
        if (!actor.States.Any(s => s.Branches.Any(b => b.Request == request))) return false;
        Ask(speaker, request);
        return true;
    }

    /// <summary>Puts the player and the wanderer back to standing.</summary>
    private void Stand()
    {
        _player.Asked = 0;
        if (With is not null) With.Body.Request = 0;
    }

    /// <summary>
    /// Passes every cue on to the host, and marks the talk animated when an animate cue is taken.
    /// </summary>
    private sealed class Watch(IScriptHost host, Func<RecordId, int, bool> animate) : IScriptHost
    {
        public SpeakerTalk Talk { get; } = new();

        public void Cue(ScriptCue cue)
        {
            // An animate cue with no actor marks the talk animated without asking anyone. The host
            // receives every cue either way.
            if (cue is AnimateCue animateCue && (animateCue.Actor is not { } to || animate(to, animateCue.Request)))
                Talk.Animated();
            host.Cue(cue);
        }
    }
}
