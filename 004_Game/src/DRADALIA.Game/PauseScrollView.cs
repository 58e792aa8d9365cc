using System;
using System.Linq;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Views;
using Godot;
using static DRADALIA.Core.Ui.PauseScroll;

namespace DRADALIA.Game;

/// <summary>The pause menu's scroll: an actor's model, rendered by two cameras, one for each end.</summary>
public partial class PauseScrollView : Control
{
    public static readonly RecordId Actor = RecordId.Parse("aidyn:actor/0x0E6B");

    private const float FieldOfView = 45;

    private const float Near = 1, Far = 256;

    private const uint SystemLayer = 1 << 1, WorldLayer = 1 << 2;

    public static PauseScrollView? Create(PluginSet plugins, Models models)
    {
        var record = plugins.TryGet<Plugins.Records.ActorRecord>(Actor);
        var staged = record is null ? null : models.InstantiateActor(record, N64Material.Lighting.Own);
        // No record, model or animator gives a warning and no scroll; callers must handle null.
        if (staged is not ({ } model, { } animator)) { GD.PushWarning($"No {Actor} for the pause menu's scroll."); return null; }
        // record is non-null here, since staged is null whenever record is.
        Light(model, models.Glb(record!.Scene).Extras);
        return new(model, animator, record.InitialState);
    }

    private readonly End _system, _world;
    private readonly Node3D _scroll;
    private readonly ActorAnimator _animator;
    private readonly int _initialState;

    private bool _measured;

    /// <summary>Whether the two cameras are shifted apart; each then renders only its own layer.</summary>
    private bool _apart;

    private PauseScrollView(Node3D scroll, ActorAnimator animator, int initialState) : base()
    {
        Name = "Pause scroll"; MouseFilter = MouseFilterEnum.Ignore;
        Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha };
        _scroll = scroll; _animator = animator; _initialState = initialState;
        animator.Driven = true;
        var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor, BackgroundColor = Colors.Transparent };
        OnScreenOutput.Apply(environment);
        // The asset's own cameras are removed; each end brings its own.
        foreach (var camera in Nodes.FindAll<Camera3D>(scroll)) camera.Free();
        var world = new World3D();
        _system = new(world, environment, 0);
        _world = new(world, environment, 2);
        // The scroll sits under the system view only, but both views share one World3D, so the
        // world end sees it too.
        _system.View.AddChild(_scroll);
        AddChild(_system.View);
        AddChild(_world.View);
    }

    /// <summary>The frame the roll is showing.</summary>
    public int Frame => _animator.Frame;

    public int Length => _animator.StateLength;

    public float X
    {
        get => _scroll.Position.X;
        set => _scroll.Position = new(value, 0, 0);
    }

    public float Alpha { get; set; } = 1;

    public void Restart()
    {
        _animator.Request = 0;
        _animator.Enter(_initialState);
        // Measured once, on the first restart, with the animation just entered at its initial
        // state.
        if (!_measured) Measure();
    }

    /// <summary>Plays one frame's <see cref="ScrollCue"/>.</summary>
    public void Play(ScrollCue cue)
    {
        if (cue.Join > 0) _animator.Join(cue.Request, cue.Join); else _animator.TickMotion(cue.Request);
    }

    /// <summary>Aims the two cameras at their rolls. Returns the two ends' columns, or the
    /// infinite pair when the rolls could not be measured.</summary>
    public (float System, float World) Arrange()
    {
        Fit();
        // Unmeasured, the cameras and cull masks are left as they were.
        if (!_measured) return (float.NegativeInfinity, float.PositiveInfinity);
        _system.Aim(Axis(_system));
        _world.Aim(Axis(_world));
        _apart = _system.Camera.Position.X != 0 || _world.Camera.Position.X != 0;
        _system.Camera.CullMask = _apart ? SystemLayer : SystemLayer | WorldLayer;
        // Together, the system camera shows both layers and the world camera renders nothing, so
        // _Draw draws only one texture.
        _world.Camera.CullMask = _apart ? WorldLayer : 0;
        QueueRedraw();
        return (_system.Column(Axis(_system)), _world.Column(Axis(_world)));
    }

    public override void _Process(double delta)
    {
        Fit();
        QueueRedraw();
    }

    /// <summary>Whether anyone wants it drawn: false stops both renders.</summary>
    public bool Rendering { set => _system.View.RenderTargetUpdateMode = _world.View.RenderTargetUpdateMode =
        value ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled; }

    public override void _Draw()
    {
        var tint = new Color(Alpha, Alpha, Alpha, Alpha);
        _system.Draw(this, tint);
        if (_apart) _world.Draw(this, tint); // Otherwise the system camera draws both layers.
    }

    private void Fit()
    {
        // At least 1×1, so a control with no size still gives a valid viewport.
        var raster = new Vector2I(Math.Max((int)Size.X, 1), Math.Max((int)Size.Y, 1));
        // The 45° field of view is for 240 rows, widened so rows keep their angle: at 480 rows
        // tan(22.5°)·2 ≈ 0.828, giving about 79.3°.
        float vertical = Mathf.RadToDeg(2 * MathF.Atan(MathF.Tan(Mathf.DegToRad(FieldOfView / 2)) * raster.Y / 240f));
        foreach (var end in new[] { _system, _world })
        {
            if (end.View.Size != raster) end.View.Size = raster;
            end.Camera.Fov = vertical;
        }
    }

    /// <summary>The centre of the end's roller, in world space.</summary>
    private Vector3 Axis(End end) => end.Roller.GlobalTransform * end.Roller.GetAabb().GetCenter();

    /// <summary>With the scroll at rest, puts each mesh on the layer of the end on its side of the
    /// origin and takes the farthest one as that end's roller.</summary>
    private void Measure()
    {
        // Measured with the scroll at X = 0 so each mesh's side is taken from the origin, then X
        // is put back.
        float held = X;
        X = 0;
        foreach (var instance in Nodes.FindAll<MeshInstance3D>(_scroll))
        {
            float d = (instance.GlobalTransform * instance.GetAabb().GetCenter()).X;
            var end = d < 0 ? _system : _world;
            instance.Layers = end == _system ? SystemLayer : WorldLayer;
            // The mesh farthest from the origin on a side becomes that end's roller, and Open
            // keeps its resting X.
            if (end.Roller == null || Math.Abs(d) > Math.Abs(end.Open)) { end.Roller = instance; end.Open = d; }
        }
        X = held;
        // Measured only when both sides have a mesh; otherwise the next Restart measures again,
        // reassigning layers as before.
        _measured = _system.Roller != null && _world.Roller != null;
    }

    /// <summary>Bakes the asset's first two lights into its materials and removes its light nodes.</summary>
    private static void Light(Node3D scroll, SceneExtras extras)
    {
        var colors = extras.LightColors.Select(c => new Color(c.X, c.Y, c.Z)).ToList();
        var lights = Nodes.FindAll<Light3D>(scroll);
        Vector3 direction(string name) => lights.Where(l => l.Name == name)
            .Select(l => l.Transform.Basis.Z).FirstOrDefault();
        var own = direction(SceneNames.Light(0)); var gouraud = direction(SceneNames.Light(1));
        foreach (var other in lights) other.Free();
        // The light nodes are freed either way. Materials change only with two colours and both
        // named lights found; a missing light reads as a zero direction.
        if (colors.Count < 2 || own == Vector3.Zero || gouraud == Vector3.Zero) return;
        // Black ambient, so only the two baked lights colour the scroll.
        N64Material.SetOwnLights(scroll, Colors.Black, (colors[0], own), (colors[1], gouraud));
    }

    /// <summary>One end: a SubViewport over the shared World3D with its own camera and cull layer,
    /// plus the roller its axis is read off.</summary>
    private sealed class End
    {
        private readonly int _home;
        private float _shift;

        /// <param name="home">0 for the system end, 2 for the world end: its index into <c>TabX</c>.</param>
        public End(World3D world, Godot.Environment environment, int home)
        {
            _home = home;
            // Renders nothing until Rendering turns it on.
            View = new() { World3D = world, TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
            View.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.On;
            Camera = new()
            {
                Near = Near, Far = Far, Environment = environment,
                CullMask = home == 0 ? SystemLayer : WorldLayer,
            };
            View.AddChild(Camera); Camera.Current = true;
            // The basis's Z column is Up, so the camera, which looks along -Z, looks straight down
            // from 27 units above the origin.
            Camera.Transform = new(new(Vector3.Right, Vector3.Forward, Vector3.Up), new(0, 27, 0));
        }

        public SubViewport View { get; }
        public Camera3D Camera { get; }
        public MeshInstance3D? Roller { get; set; }
        public float Open { get; set; }

        /// <summary>Shifts this end's camera sideways by the axis's distance from its open position
        /// while the end is in range, and back to the centre otherwise.</summary>
        public void Aim(Vector3 axis)
        {
            float from = axis.X - Open;
            // Both branches give 1 at from = 0: score falls from 1 towards 0 as from grows, and
            // towards 0 as from falls below 0 by TabX[2].
            float score = from >= 0 ? (TabX[0] - from) / TabX[0] : 1 + from / TabX[2];
            // The system end is in range while score > 0, the world end while score < 2.
            bool here = _home == 0 ? score > 0 : score < 2;
            Camera.Position = Camera.Position with { X = here ? from - TabX[_home] : 0 };
            // 320 control units per unit of score: the system end at score 0.5 shifts -160, the
            // world end at score 1 shifts 320.
            _shift = here ? (_home - score) * 320 : 0;
        }

        /// <summary>This end's column, in the control's own units.</summary>
        public float Column(Vector3 point) => Camera.UnprojectPosition(point).X + _shift;

        public void Draw(Control control, Color tint) =>
            control.DrawTextureRect(View.GetTexture(), new Rect2(new(_shift, 0), control.Size), false, tint);
    }
}
