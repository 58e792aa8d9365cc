using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Sky;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Game
{
    // One shot's scene in its own world, posed by its animation at the player's time and filmed
    // by its own camera, stretched over the container
    public partial class CinematicView : SubViewportContainer
    {
        readonly SubViewport _viewport;
        readonly Models _models;
        DrivenNodes _driven;
        Node3D _scene;
        Camera3D _camera;
        ScrollingScene _scrolling;
        MirroredMeshes _mirroring;
        List<Node3D> _facings = new();
        AnimationPlayer _player;
        string _animation;
        OwnLights _lights;

        public CinematicView(Models models)
        {
            _models = models;
            Name = "Cinematic";
            Stretch = true;
            MouseFilter = MouseFilterEnum.Ignore;
            // Its own world keeps the shot's lights and camera apart from the main scene.
            _viewport = new SubViewport { OwnWorld3D = true, HandleInputLocally = false };
            // A black background with the screen output's own settings
            Godot.Environment environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = Colors.Black,
            };
            OnScreenOutput.Apply(environment);
            _viewport.AddChild(new WorldEnvironment { Environment = environment });
            AddChild(_viewport);
        }

        public SubViewport Viewport => _viewport;

        // The shot's whole world: its scene with its own lights, scrolling, mirrors, billboards,
        // timeline and camera
        public void Show(CinematicShot shot)
        {
            // The old scene goes first, so a scene that fails to load leaves the view empty and
            // Pose does nothing.
            Clear();
            Node3D scene = _models.Instantiate(shot.Scene);
            if (scene is null) { return; }
            _scene = scene;
            // The pose is set outright each drawn tick: last tick's transforms are not blended
            scene.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;
            _viewport.AddChild(scene);
            _lights = new OwnLights(scene, _models.Glb(shot.Scene).Extras);
            _scrolling = _models.Scrolls.Attach(shot.Scene, scene);
            _mirroring = MirroredMeshes.For(scene, _models.Glb(shot.Scene).Extras);
            _driven = _models.Glb(shot.Scene).Driven;
            _facings = Billboards.Facings(scene);
            // Only the first camera is used; with none, nothing becomes current and the billboard
            // and eye steps are skipped.
            _camera = Nodes.FindAll<Camera3D>(scene).FirstOrDefault();
            if (_camera is not null)
            {
                // The shot's own near and far planes
                _camera.Near = shot.Near;
                _camera.Far = shot.Far;
                _camera.PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.On;
                _camera.MakeCurrent();
            }
            _player = Nodes.FindAll<AnimationPlayer>(scene).FirstOrDefault();
            // The animation key is read as hexadecimal, and a key that is not valid hex throws
            // here.
            _animation = SceneNames.Animation(System.Convert.ToInt32(shot.Animation.Key, 16));
            if (_player is not null && _player.HasAnimation(_animation))
            {
                // Manual mode keeps process frames from moving the animation.
                _player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
                // Never advanced by its own clock: Pose seeks it to the player's tick
                _player.Play(_animation, -1, 1f, false);
            }
            else { _player = null; }
            // Tick 1 shows the shot's first frame before any tick draws.
            Pose(1);
        }

        // One time's whole drawing: the animation, the mirror copies, the image scroll, the
        // billboards, the eye and the own lighting, set from the shot's tick
        public void Pose(int time)
        {
            if (_scene is null) { return; }
            if (_player is not null)
            {
                // Ticks run at 60 per second from tick 1, so tick 1 seeks to 0 s and tick 61 to 1
                // s; the update flag applies the pose at once.
                _player.Seek((time - 1) / 60d, true);
                // The driven nodes follow only after the seek has set the tracks.
                TransformTracks.Apply(_player, _driven);
            }
            _mirroring?.Update();
            _scrolling?.Draw();
            if (_camera is not null)
            {
                // Billboards and the eye need the camera's posed position, so they come after the
                // seek.
                Billboards.Face(_facings, _camera.GlobalPosition);
                N64Material.SetEye(_scene, _camera.GlobalPosition);
            }
            _lights?.Apply();
        }

        public void Clear()
        {
            // QueueFree frees the node at the end of the frame, not at once.
            _scene?.QueueFree();
            _scene = null;
            _camera = null;
            _scrolling = null;
            _mirroring = null;
            _facings = new();
            _player = null;
            _lights = null;
        }
    }
}
