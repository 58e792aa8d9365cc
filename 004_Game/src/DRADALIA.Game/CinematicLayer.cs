using Godot;
using Godot.Bridge;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cinematics;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Game
{
    // The scene player's own CanvasLayer: a black backdrop, the shot's picture kept on its aspect,
    // its captions over it and its fade over all
    public partial class CinematicLayer : CanvasLayer
    {
        readonly CinematicView _view;
        readonly UiScreen _screen = new UiScreen();
        readonly CaptionView _captions;
        readonly ColorRect _fade = new ColorRect { Name = "Fade", Color = Colors.Transparent, MouseFilter = Control.MouseFilterEnum.Ignore };
        readonly AspectRatioContainer _frame = new AspectRatioContainer { Name = "Frame", StretchMode = AspectRatioContainer.StretchModeEnum.Fit, MouseFilter = Control.MouseFilterEnum.Ignore };
        readonly GameAudio _audio;
        SoundHandle _music;

        // A caption is drawn in the caption box's own panel and text colour; no caption draws nothing
        sealed partial class CaptionView : Control
        {
            readonly UiPainter _ui;
            string _caption;

            public CaptionView(PluginSet plugins)
            {
                _ui = new UiPainter(plugins);
                Name = "Captions";
                MouseFilter = MouseFilterEnum.Ignore;
            }

            /// <summary>
            /// Redraws only when the text actually changes.
            /// </summary>
            public string Caption { get => _caption; set { if (_caption != value) { _caption = value; QueueRedraw(); } } }

            /// <summary>
            /// The caption layout depends on the control's size, so a resize redraws it.
            /// </summary>
            public override void _Notification(int what) { if (what == NotificationResized) QueueRedraw(); }

            public override void _Draw()
            {
                if (_caption is null) { return; }
                CaptionBoxLayout c = CaptionBox.Layout(_ui.Main.Layout, _caption, (int)Size.X, (int)Size.Y);
                _ui.Images.DrawPanel(this, c.Panel, 1);
                TextBlock t = c.Text;
                _ui.Text(this, _ui.Main, t.Text, t.X, t.Y, t.Bounds, CaptionBox.TextColor);
            }
        }

        public CinematicLayer(PluginSet plugins, Models models, GameAudio audio)
        {
            _audio = audio;
            ColorRect backdrop = new ColorRect { Name = "Backdrop", Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
            backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(backdrop);

            _frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_frame);
            // The frame sizes this control to the shot's aspect, and everything under it fills
            // that box.
            Control picture = new Control { Name = "Picture", MouseFilter = Control.MouseFilterEnum.Ignore };
            _frame.AddChild(picture);
            _view = new CinematicView(models);
            _view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            picture.AddChild(_view);
            _screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _screen.MouseFilter = Control.MouseFilterEnum.Ignore;
            picture.AddChild(_screen);
            _captions = new CaptionView(plugins);
            _captions.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _screen.Canvas.AddChild(_captions);
            _fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Children draw in order, so the fade goes on last to cover both the scene and the
            // captions.
            picture.AddChild(_fade);

            Name = "Cinematic";
            // Draws over canvas layers numbered below 11.
            Layer = 11;
            // Stays hidden until Play.
            Visible = false;
        }

        public UiScreen Screen => _screen;
        public SubViewport Viewport => _view.Viewport;

        // Starts a cinematic fresh: its aspect, no caption and no fade
        public void Play(CinematicRecord cinematic)
        {
            _frame.Ratio = cinematic.Aspect;
            _captions.Caption = null;
            _fade.Color = Colors.Transparent;
            Visible = true;
        }

        // Steps the player on to the given shot and tick without drawing the ticks it skips, then
        // shows where it stopped; a player that ends with no shot shows nothing
        public void SkipTo(CinematicPlayer player, int shot, int time)
        {
            // Keeps stepping while on another shot, while the shot is missing or while short of
            // the tick, and stops at once if the player ends first, so the target may never be
            // reached.
            while (!player.Ended && (player.ShotIndex != shot || player.Shot is null || player.Time < time)) { player.Step(); }
            if (player.Shot is not { } s) { return; }
            _view.Show(s);
            // A skip restarts the landing shot's music from its start.
            StartMusic(s);
            _view.Pose(player.Time);
            _captions.Caption = player.Caption;
            // The fade's channels are bytes, so each runs from 0 to 255.
            _fade.Color = Color.Color8(player.Fade.R, player.Fade.G, player.Fade.B, player.Fade.A);
        }

        // One player tick on screen: a new shot starts its scene, camera and music, and a tick
        // that drew repaints the pose, the caption and the fade
        public void Draw(CinematicPlayer player)
        {
            // A shot that carries on keeps its music, and music stops only once the player has no
            // shot.
            if (player.ShotStarted && player.Shot is { } s) { _view.Show(s); StartMusic(s); }
            else if (player.Shot is null) { StopMusic(); }
            // A tick that did not draw leaves the last pose, caption and fade on screen.
            if (!player.Drew) { return; }
            _view.Pose(player.Time);
            _captions.Caption = player.Caption;
            Rgba c = player.Fade;
            _fade.Color = Color.Color8(c.R, c.G, c.B, c.A);
        }

        public void End()
        {
            StopMusic();
            _view.Clear();
            Visible = false;
        }

        // What sounds while the shot does: its music, looped, at the louder of the player's sound
        // and music volumes
        void StartMusic(CinematicShot shot)
        {
            // Only one music handle is held at a time.
            StopMusic();
            if (_audio is null) { return; }
            // Each volume is converted before the louder level is picked.
            byte level = System.Math.Max(GameAudio.Volume(_audio.SoundVolume), GameAudio.Volume(_audio.MusicVolume));
            _music = _audio.Start(shot.Music, level, 128, true);
        }

        /// <summary>
        /// The default handle means nothing is playing, and resetting to it keeps a second stop
        /// from stopping the same sound again.
        /// </summary>
        void StopMusic() { if (_audio is not null && !_music.Equals(default(SoundHandle))) { _audio.Stop(_music); } _music = default; }
    }
}
