using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// The glTF preview: a small rendered scene, turning under the mouse drag, with the
/// animations above it and the actor controls at its foot. The tab hands it bytes,
/// however it got them.
public partial class ModelView : VBoxContainer
{
    /// How finely the emitters' little spheres are subdivided.
    private const int Segments = 12;

    /// The game's ticks a second.
    private const double TicksPerSecond = 60;

    private readonly Label _note = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly OptionButton _animations = new() { TooltipText = "Animation" };
    private readonly Button _play = new() { Text = "Pause", CustomMinimumSize = new Vector2(64, 0), TooltipText = "Play or pause (space)" };
    private readonly HSlider _time = new() { CustomMinimumSize = new Vector2(200, 0), Step = 1, TooltipText = "Scrub by the tick (comma and full stop step)" };
    private readonly Label _tick = new() { CustomMinimumSize = new Vector2(110, 0) };
    private readonly CheckBox _wireframe = new() { Text = "Wireframe" };
    private readonly CheckBox _sceneCamera = new() { Text = "Scene camera", TooltipText = "Look through the scene's own camera, at 4:3" };
    private readonly CheckBox _emitters = new() { Text = "Emitters", ButtonPressed = true, TooltipText = "Mark particle emitters on the scene's locators, in their particles' brightest colour" };

    /// The scene's frame, cropped to its aspect when "Scene camera" is on — black strips
    /// top and bottom being what the game shows.
    private readonly Control _frame = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, ClipContents = true };
    private readonly SubViewportContainer _container = new() { Stretch = true, MouseFilter = MouseFilterEnum.Stop, FocusMode = FocusModeEnum.All };
    private readonly SubViewport _viewport = new() { OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa4X };
    private readonly Camera3D _camera = new() { Fov = 45 };
    private readonly DirectionalLight3D _headlight = new() { LightEnergy = 0.8f };
    private readonly ActorPanel _actorPanel = new() { Visible = false, CustomMinimumSize = new Vector2(0, 220) };

    /// Every sphere marking an emitter, and the locator it rides.
    private readonly List<(MeshInstance3D Mesh, Node3D Anchor)> _markers = [];

    private Node3D? _content;
    private Camera3D? _ownCamera;
    private float _ownNear;
    private float _ownFar;
    private AnimationPlayer? _player;

    /// The track mirroring for the loaded scene, rebuilt with each load.
    private MirroredMeshes? _mirroring;

    private bool _playing = true;
    private readonly Orbit _orbit = new();
    private ActorRecord? _actor;
    private GlbScene? _glb;
    private Node3D? _root;
    private Vector3 _pivot, _motion;
    private ActorAnimator? _animator;
    private double _fraction;
    private PluginSet? _plugins;
    private ParticlesView? _particles;
    private MeshInstance3D? _ground;

    public ModelView()
    {
        // A wireframe display draws its lines only once the renderer is asked to
        // generate them — raise the mode once, here.
        RenderingServer.SetDebugGenerateWireframes(true);

        var head = new HBoxContainer();
        head.AddChild(_note);
        head.AddChild(_animations);
        head.AddChild(_play);
        head.AddChild(_time);
        head.AddChild(_tick);
        head.AddChild(_emitters);
        head.AddChild(_sceneCamera);
        head.AddChild(_wireframe);
        AddChild(head);

        // The actor controls rise at the foot of the view: drag the bar up.
        var split = new VSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _container.GuiInput += OnViewInput;
        _container.AddChild(_viewport);
        _frame.AddChild(_container);
        _frame.Resized += Layout;
        split.AddChild(_frame);
        split.AddChild(_actorPanel);
        AddChild(split);

        _viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.16f, 0.17f, 0.2f),
                // A flat fill, so surfaces in shadow keep their texture.
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.45f, 0.45f, 0.45f),
            },
        });
        _headlight.RotationDegrees = new Vector3(-50, 35, 0);
        _viewport.AddChild(_headlight);
        _viewport.AddChild(_camera);

        _animations.ItemSelected += _ => PlaySelected();
        _play.Pressed += TogglePlay;
        _time.ValueChanged += OnScrub;
        _wireframe.Toggled += on => _viewport.DebugDraw = on ? Viewport.DebugDrawEnum.Wireframe : Viewport.DebugDrawEnum.Disabled;
        _sceneCamera.Toggled += _ => UseCamera();
        // This toggles the spheres already placed; new ones take the box's state when they are
        // made.
        _emitters.Toggled += on => _markers.ForEach(m => m.Mesh.Visible = on);
        _actorPanel.StateClicked += OnStateClicked;
        _actorPanel.DriveChanged += SetDrive;
        _actorPanel.RequestChanged += request =>
        {
            // A request reaches the animator only while the drive is on.
            if (_animator != null) _animator.Request = request;
        };
        _actorPanel.InPlaceChanged += _ =>
        {
            // Re-run the clip at its current frame, to put the root back where this clip
            // leaves it; the driven loop does the same every tick, from its own frame.
            if (_player != null && _animator == null) _player.Seek(_player.CurrentAnimationPosition, update: true);
            ShowFrame();
        };
        _actorPanel.HomePressed += Home;
    }

    /// Ask for a request, as the panel's buttons do.
    public void Drive(int request)
    {
        if (_actor != null) _actorPanel.Drive(request);
    }

    /// The plugins' records, for the particles the drive emits and the cinematics'
    /// camera planes.
    public PluginSet? Plugins
    {
        get => _plugins;
        set
        {
            _plugins = value;
            // The particles view holds the old plugins, so it is dropped. SetDrive builds a new
            // one the next time the drive goes on.
            _particles?.QueueFree();
            _particles = null;
        }
    }

    public void SetWireframe(bool on) => _wireframe.ButtonPressed = on;
    public void SetSceneCamera(bool on) => _sceneCamera.ButtonPressed = on;

    /// Clear the scene and its list, without a new one (the dirty path).
    public void Clear()
    {
        _content?.QueueFree(); _content = null; _ownCamera = null; _player = null;
        _actor = null; _animator = null; _particles?.Head.Clear(); _root = null;
        _glb?.Dispose(); _glb = null; _markers.Clear();
        // SetDrive makes the slider read-only while driven, so a clear restores it.
        _ground?.QueueFree(); _ground = null; _time.Editable = true;
        _animations.Clear(); _time.Visible = _tick.Visible = _play.Visible = _animations.Visible = _emitters.Visible = _sceneCamera.Visible = _actorPanel.Visible = false;
        _note.Text = "";
    }

    /// Show a glTF binary, picking `animation` if it names one the scene has, and `note`
    /// when it cannot be shown why.
    public void Show(byte[] glb, string? animation, string? note, ActorRecord? actor = null)
    {
        Clear();
        _note.Text = note ?? "";

        GlbScene parsed;
        // Only malformed data or JSON is reported here; any other exception propagates.
        try { parsed = GlbScene.Parse(glb); }
        catch (Exception e) when (e is System.IO.InvalidDataException or System.Text.Json.JsonException)
        { _note.Text = $"Not a glTF binary ({e.Message})."; return; }
        Error err = default;
        var scene = GlbFile.Load(parsed, out err);
        // On failure the parsed file is disposed here; on success it is kept as _glb and disposed
        // by Clear.
        if (scene == null) { parsed.Dispose(); _note.Text = $"Godot couldn't load the glTF ({err})."; return; }

        _content = scene;
        _glb = parsed;
        _viewport.AddChild(scene);
        // The headlight is used only when the scene brings no lights of its own.
        _headlight.Visible = Nodes.FindAll<Light3D>(scene).Count == 0;

        // Frame must run before MarkEmitters, because it sets the orbit distance the sphere size
        // is taken from.
        var radius = Frame(scene);

        // The scene's own camera, for "Scene camera".
        _ownCamera = Nodes.FindAll<Camera3D>(scene).FirstOrDefault();
        // The scene camera's own planes are kept, so UseShotPlanes can return to them.
        if (_ownCamera != null) { _ownNear = _ownCamera.Near; _ownFar = _ownCamera.Far; }
        _sceneCamera.Visible = _ownCamera != null;
        UseCamera();

        // For example, an orbit distance of 9 gives spheres of radius 0.1.
        MarkEmitters(parsed.Extras, scene, _orbit.Distance / 90); // a small sphere, in proportion to the view
        _mirroring = MirroredMeshes.For(scene, parsed.Extras);

        _player = Nodes.FindAll<AnimationPlayer>(scene).FirstOrDefault();
        if (_player != null)
        {
            // In manual mode the player moves only when Advance or Seek is called. The drive
            // relies on this to keep the clip under its own clock.
            _player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual; // advanced by hand, in _Process
            // RESET is left out, and the list is ordinal-sorted so its order doesn't depend on
            // culture.
            var names = _player.GetAnimationList().Where(n => n != "RESET").Order(StringComparer.Ordinal).ToList();
            foreach (var name in names)
            {
                _player.GetAnimation(name).LoopMode = Godot.Animation.LoopModeEnum.Linear;
                _animations.AddItem($"{name} ({Ticks(name)} ticks)");
                // The label carries the tick count, so the bare name is kept as metadata for
                // Selected.
                _animations.SetItemMetadata(_animations.ItemCount - 1, name);
            }
            if (names.Count > 0)
            {
                // This picks the requested animation if the scene has it, else the first in the
                // list.
                _animations.Select(animation is { } a && names.IndexOf(a) is var at and >= 0 ? at : 0);
                _animations.Visible = _play.Visible = _time.Visible = _tick.Visible = true;
                PlaySelected();
            }
        }

        // The game's drive, when there is an actor record and the scene has something
        // for it to drive — with a floor under it.
        if (actor != null && (_player != null || parsed.Extras.StillAnimations.Count > 0))
        {
            _actor = actor;
            var rootName = SceneNames.Transform(actor.RootTransform);
            _root = Nodes.FindAll<Node3D>(scene).FirstOrDefault(n => n.Name == rootName);
            _pivot = parsed.Clips(actor.RootTransform).Pivot.ToGodot();
            _motion = Vector3.Zero;
            var clips = parsed.Clips(actor.RootTransform);
            // A state whose clip is missing counts as length 0.
            _actorPanel.Show(actor, n => clips.Clip(actor.States[n].Animation)?.Length ?? 0);
            _actorPanel.Visible = true;
            _ground = Ground(radius);
            _viewport.AddChild(_ground);
            ShowFrame();
        }
    }

    public void PlaySelected()
    {
        if (_player == null || Selected() is not { } name) return;
        _player.Play(name);
        // Seeking with update applies the first frame at once rather than on the next process.
        _player.Seek(0, update: true);
        // The slider's range is whole ticks, e.g. a 1.5 s clip gives 1.5 × 60 = 90.
        _time.MaxValue = Ticks(name);
        UseShotPlanes(name);
        SetPlaying(true);
        ShowFrame();
    }

    private string? Selected() => _animations.Selected >= 0 ? _animations.GetItemMetadata(_animations.Selected).AsString() : null;

    /// The frame count a named animation draws at — its seconds times the 60 ticks a
    /// second — or zero when the scene has no animation of that name.
    private int Ticks(string name) => _player != null && _player.HasAnimation(name)
        ? (int)Math.Round(_player.GetAnimation(name).Length * TicksPerSecond)
        : 0;

    public override void _Process(double delta)
    {
        // With nothing to animate, or the view hidden, the markers aren't rescaled either.
        if ((_player == null && _animator == null) || !IsVisibleInTree()) return;

        // Counter-scale the markers, so they stay a fixed size whatever the model's.
        foreach (var (mesh, anchor) in _markers)
        {
            var s = anchor.GlobalBasis.Scale;
            // The scale is the inverse of the anchor's, e.g. an anchor at 0.01 gives 100. The 1e-4
            // floor avoids dividing by zero.
            mesh.Scale = new Vector3(1 / Math.Max(s.X, 1e-4f), 1 / Math.Max(s.Y, 1e-4f), 1 / Math.Max(s.Z, 1e-4f));
        }

        // Pausing stops here, after the markers are rescaled, so they keep their size while
        // paused.
        if (!_playing) return;
        if (_animator != null)
        {
            // The game's own drive: a fixed-rate step the render may skip or repeat,
            // so the scene moves at the game's speed whatever the frame rate.
            _fraction += delta * TicksPerSecond;
            var before = _motion;
            // Whole ticks run as the fraction reaches 1, and the remainder carries over. At 30 fps
            // each frame runs 2 ticks; at 120 fps a tick runs every other frame.
            while (_fraction >= 1)
            {
                var step = _animator.TickMotion(_actorPanel.Request);
                _motion += new Vector3(step.X, 0, step.Z); // a clip's drift, along the ground
                // The position is set before each particle step, so that step sees this tick's
                // position.
                _content!.Position = _motion;
                _particles?.Step();
                _fraction -= 1;
            }
            // This is set again in case no tick ran this frame.
            _content!.Position = _motion;
            // The orbit target moves by this frame's drift, keeping the actor framed. Without the
            // drive, the player advances by real time instead.
            _orbit.Target += _motion - before; // the orbit follows the actor
            _orbit.Apply(_camera);
        }
        else _player?.Advance(delta);

        ShowFrame();
    }

    /// Draw the animation at its current position — into the nodes, and the readout.
    private void ShowFrame()
    {
        var frame = 0;
        // The player's time is pushed into the nodes first, then the root is held at its pivot
        // (only in place and not driven), and the mirrors follow last.
        if (_player != null)
        {
            // Push the player's current time into the driven nodes.
            TransformTracks.Apply(_player, _glb!.Driven);
            // In place: the root held at its pivot.
            if (_root != null && _animator == null && _actorPanel.InPlace) ActorAnimator.HoldRoot(_root, _pivot);
            _mirroring?.Update(); // a stub's mirror does not follow its original by itself
            // The position becomes a tick, with 0 as the first; the readout below shows it
            // counting from 1.
            frame = (int)Math.Round(_player.CurrentAnimationPosition * TicksPerSecond);
            _time.SetValueNoSignal(frame);
        }

        if (_animator is { } a)
        {
            var m = a.Machine;
            _tick.Text = $"time {m.Clock} / {m.Length(m.State)}";
            _actorPanel.Mark(m.State, $"state {m.State}, time {m.Clock} / {m.Length(m.State)}");
        }
        else if (_player != null)
        {
            _tick.Text = $"time {frame + 1} / {(int)_time.MaxValue}";
            // The state row marked is the one whose animation is selected; -1 if none matches.
            if (_actor != null)
                _actorPanel.Mark(_actor.States.ToList().FindIndex(s => ActorAnimator.AnimationName(s) == Selected()), "");
        }
    }

    private void TogglePlay() => SetPlaying(!_playing);

    private void SetPlaying(bool playing)
    {
        _playing = playing;
        _play.Text = playing ? "Pause" : "Play";
    }

    /// A seek: stop at the tick you mean, rather than snapping back to it next frame.
    /// Absent while driven, whose own clock sets the frame.
    private void OnScrub(double tick)
    {
        // While driven the animator's clock owns the frame, so scrubbing is ignored. Scrubbing
        // also pauses, so the seek holds.
        if (_player == null || _animator != null) return;
        SetPlaying(false);
        _player.Seek(tick / TicksPerSecond, update: true);
        ShowFrame();
    }

    private void Step(int by)
    {
        if (_player == null || _animator != null) return;
        SetPlaying(false);
        // The step is clamped to the slider's range, e.g. stepping back at tick 0 stays at 0.
        var tick = Math.Clamp(Math.Round(_player.CurrentAnimationPosition * TicksPerSecond) + by, 0, _time.MaxValue);
        _player.Seek(tick / TicksPerSecond, update: true);
        ShowFrame();
    }

    /// The game's drive on or off, taking the camera back to the framing the scene had
    /// first.
    private void SetDrive(bool on)
    {
        if (_actor == null || _content == null || _glb == null) return;
        // Home runs before the animator changes, so any drift from the last run is undone first.
        Home();
        _animator = on ? ActorAnimator.Create(_content, _actor, _glb, new Lcg(0)) : null;
        // The fraction is reset, so a leftover from the last run doesn't add a tick.
        _fraction = 0;
        _particles?.Head.Clear();
        if (_animator != null && _plugins != null)
        {
            if (_particles == null)
            {
                // The lambda reads the current _fraction each time, giving the particles the part
                // of a tick the render is into.
                _particles = new ParticlesView(_plugins) { TickFraction = () => _fraction };
                _viewport.AddChild(_particles);
            }
            _animator.Particles = _particles.For(_actor, _content);
        }
        _time.Editable = !on; // the tick slider only makes sense for the player's own clip
        if (_animator != null) { _animator.Driven = true; SetPlaying(true); }
        else PlaySelected(); // and the player's own clip takes over, at its first tick
    }

    /// Clicking a state row: entered at once when driven, else its clip picked from the
    /// list for the player to play.
    private void OnStateClicked(int state)
    {
        if (_actor == null) return;
        if (_animator != null)
        {
            _animator.Enter(state);
            return;
        }
        var animation = ActorAnimator.AnimationName(_actor.States[state]);
        for (var i = 0; i < _animations.ItemCount; i++)
            if (_animations.GetItemMetadata(i).AsString() == animation)
            {
                _animations.Select(i);
                PlaySelected();
                break;
            }
    }

    /// Back to the framing the scene loads with, and the actor to its own spot.
    private void Home()
    {
        _orbit.Target -= _motion; // the orbit holds the actor where it is, not where it was first framed
        _orbit.Apply(_camera);
        _motion = Vector3.Zero;
        if (_content != null) _content.Position = Vector3.Zero;
    }

    /// Which camera renders — "Scene camera"'s own, or the viewport's — with the view
    /// cropped to 4:3 when it is the scene's.
    private void UseCamera()
    {
        (_sceneCamera.ButtonPressed && _ownCamera != null ? (Camera3D)_ownCamera : _camera).MakeCurrent();
        // The crop depends on which camera is current, so the layout is redone after every switch.
        Layout();
    }

    /// An animation's own shot planes, where a cinematic has one for it — the scene's own
    /// planes otherwise.
    private void UseShotPlanes(string? animation)
    {
        if (_ownCamera == null) return;
        // The shot's animation key is read as hexadecimal and matched against the id in the
        // animation's name. The first match across all cinematics wins.
        var shot = Plugins != null && SceneNames.TryAnimation(animation, out var id)
            ? Plugins.All<CinematicRecord>("cinematic").SelectMany(c => c.Shots).FirstOrDefault(s => Convert.ToInt32(s.Animation.Key, 16) == id)
            : null;
        // With no matching shot, the scene camera's own planes come back.
        _ownCamera.Near = shot?.Near ?? _ownNear;
        _ownCamera.Far = shot?.Far ?? _ownFar;
    }

    /// The viewport's rectangle: the 4:3 window inside the frame when the scene's camera
    /// is in use, showing black strips top and bottom; the whole frame otherwise.
    private void Layout()
    {
        var size = _frame.Size;
        var ratio = size;
        // The size.Y check keeps a zero-height frame from dividing by zero.
        if (_sceneCamera.ButtonPressed && _ownCamera != null && size.Y > 0)
            ratio = size.X / size.Y > 4f / 3 ? new Vector2(size.Y * 4 / 3, size.Y) : new Vector2(size.X, size.X * 3 / 4);
        _container.Position = ((size - ratio) / 2).Floor(); // whole pixels
        _container.Size = ratio.Floor();
    }

    /// One small sphere on each locator an emitter is drawn at, in its particles' colour,
    /// kept counter-scaled so they stay a fixed size whatever the model's, on or off by
    /// its own box.
    private void MarkEmitters(SceneExtras extras, Node3D scene, float radius)
    {
        var colors = extras.EmitterColors;
        if (colors.Count == 0) return;
        // The spheres sit on the locators themselves.
        var index = 0;
        // The node list is copied first, because spheres are added under the nodes being walked.
        foreach (var anchor in Nodes.FindAll<Node3D>(scene).ToList())
            if (SceneNames.TryEmitter(anchor.Name.ToString(), out index) && index < colors.Count)
            {
                var c = colors[index];
                // The sphere is unshaded at 0.8 alpha and skips the depth test, so it shows
                // through the model.
                var sphere = new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = radius, Height = radius * 2, RadialSegments = Segments, Rings = Segments / 2 },
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(c.X, c.Y, c.Z, 0.8f),
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        NoDepthTest = true,
                        RenderPriority = 1, // on top of the model, whichever order they are drawn in
                    },
                    Visible = _emitters.ButtonPressed,
                };
                anchor.AddChild(sphere);
                _markers.Add((sphere, anchor));
            }
        _emitters.Visible = true;
        // The label shows the scene's emitter count, then how many got a sphere, e.g. "Emitters
        // (3, 2 here)".
        _emitters.Text = $"Emitters ({colors.Count}, {_markers.Count} here)";
    }

    /// A translucent grid of unit-spaced lines on the ground plane, reaching at least forty
    /// units each way and further for a larger scene — a floor to measure the driven actor
    /// against.
    private static MeshInstance3D Ground(float radius)
    {
        var mesh = new ImmediateMesh();
        // The grid reaches 40 units for a radius up to 1, and radius × 40 beyond that, e.g. 2.5
        // gives 100. It has 2 × (2n + 1) lines.
        var enough = Math.Max(40, (int)(radius * 40));
        mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        for (var i = -enough; i <= enough; i++)
        {
            mesh.SurfaceAddVertex(new Vector3(i, 0, -enough)); mesh.SurfaceAddVertex(new Vector3(i, 0, enough));
            mesh.SurfaceAddVertex(new Vector3(-enough, 0, i)); mesh.SurfaceAddVertex(new Vector3(enough, 0, i));
        }
        mesh.SurfaceEnd();
        return new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.55f, 0.65f, 0.35f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha },
        };
    }

    /// The scene's bounds, for the orbit: its centre, and the radius that lets the whole
    /// of it into the view.
    private float Frame(Node3D scene)
    {
        Aabb? box = null;
        foreach (var mesh in Nodes.FindAll<MeshInstance3D>(scene))
            if (mesh.Mesh is not null)
            {
                var world = mesh.GlobalTransform * mesh.GetAabb();
                box = box is { } b ? b.Merge(world) : world;
            }
        // With no meshes, the scene is framed as a 2-unit box centred on the origin.
        var bounds = box ?? new Aabb(-Vector3.One, 2 * Vector3.One);
        // The radius is half the box's diagonal, with a 0.01 floor so a flat or empty scene still
        // frames.
        var radius = Mathf.Max(bounds.Size.Length() / 2, 0.01f);
        _orbit.Frame(_camera, bounds.GetCenter(), radius);
        return radius;
    }

    private void OnViewInput(InputEvent e)
    {
        // A click takes focus so the keys below reach the view. The click itself still goes on to
        // the orbit.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle })
            _container.GrabFocus();
        else if (e is InputEventKey { Pressed: true, Keycode: Key.Space })
        {
            TogglePlay();
            // Accepting stops the key from reaching other controls, and the return keeps it from
            // the orbit.
            _container.AcceptEvent();
            return;
        }
        else if (e is InputEventKey { Pressed: true, Keycode: Key.Comma }) { Step(-1); _container.AcceptEvent(); return; }
        else if (e is InputEventKey { Pressed: true, Keycode: Key.Period }) { Step(1); _container.AcceptEvent(); return; }
        _orbit.Handle(e, _camera);
    }
}
