/*
 * Paints the sky behind the 3D scene each frame from the shared SkyView state. _Process decides
 * whether the dome shader child is shown and, if so, fills its 199-row colour texture and camera
 * uniforms. _Draw then paints black, a white flash, or a 240-row CPU gradient when the dome is
 * hidden, and finally draws object and cloud sprites on top. _Draw relies on _dome.Visible as set
 * by _Process, and both reuse fixed-size pixel buffers instead of allocating per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using DRADALIA.Core.Sky;
using DRADALIA.Views;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace DRADALIA.Game;

public partial class SkyBackdropView : Control
{
    /// <summary>
    /// Negative so the CanvasLayer built by Create renders below Godot's default canvas layer 0.
    /// </summary>
    public const int Layer = -1;

    /// <summary>
    /// Patch sprites are split into a 4 by 4 grid of cells, giving 5 by 5 sample points.
    /// </summary>
    private const int PatchCells = 4;

    private readonly SkyView _sky;
    private readonly Vector3[] _lines = new Vector3[240];
    /// <summary>
    /// A one-pixel-wide column holding one colour per virtual screen row; stretched over the rect
    /// with linear filtering, it becomes a vertical gradient.
    /// </summary>
    private readonly Image _image = Image.CreateEmpty(1, 240, false, Image.Format.Rgb8);
    private readonly ImageTexture _gradient;
    private readonly List<SkySprite> _sprites = new();

    private const string DomeShader = """
        shader_type canvas_item;
        uniform sampler2D lines : filter_linear, repeat_disable;
        uniform vec3 right;
        uniform vec3 up;
        uniform vec3 back;
        uniform float tan_half;
        uniform float aspect;
        uniform float dome_pitch;
        uniform float dome_down;
        uniform float focal;
        void fragment() {
            vec2 ndc = vec2(UV.x * 2.0 - 1.0, 1.0 - UV.y * 2.0) * tan_half;
            vec3 way = normalize(right * ndc.x * aspect + up * ndc.y - back);
            float angle = asin(clamp(way.y, -1.0, 1.0)) + dome_pitch;
            float line = angle >= 1.5698 ? -1.0e9 : 120.0 - focal * tan(angle) + dome_down;
            float f = clamp(line, 1.0, 199.0);
            COLOR = vec4(texture(lines, vec2(0.5, (f - 0.5) / 199.0)).rgb, 1.0);
        }
        """;
    private static readonly Shader Dome = new() { Code = DomeShader };

    private readonly ShaderMaterial _domeMaterial = new() { Shader = Dome };
    private readonly Vector3[] _domeLines = new Vector3[199];
    private readonly Image _domeImage = Image.CreateEmpty(1, 199, false, Image.Format.Rgb8);
    private readonly ImageTexture _domeTexture;
    private readonly ColorRect _dome;

    /// <summary>
    /// Textures are made from the blank images and later refreshed in place with Update;
    /// camera-independent dome uniforms are set once here. The dome starts hidden and, with
    /// ShowBehindParent, renders beneath whatever _Draw paints.
    /// </summary>
    public SkyBackdropView(SkyView sky)
    {
        _sky = sky;
        Name = "Backdrop";
        _gradient = ImageTexture.CreateFromImage(_image);
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        SetAnchorsPreset(LayoutPreset.FullRect);
        _domeTexture = ImageTexture.CreateFromImage(_domeImage);
        _domeMaterial.SetShaderParameter("lines", _domeTexture);
        _domeMaterial.SetShaderParameter("dome_pitch", SkyBackdrop.DomePitch);
        _domeMaterial.SetShaderParameter("dome_down", (float)SkyBackdrop.DomeDown);
        _domeMaterial.SetShaderParameter("focal", SkyScreen.Focal);
        _dome = new ColorRect
        {
            Name = "Dome",
            Material = _domeMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
            ShowBehindParent = true,
            Visible = false,
        };
        _dome.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_dome);
    }

    public static CanvasLayer Create(SkyView sky)
    {
        var layer = new CanvasLayer { Name = "Sky", Layer = Layer };
        layer.AddChild(new SkyBackdropView(sky));
        layer.AddChild(OnScreenOutput.BackgroundEncoder());
        return layer;
    }

    public override void _Process(double delta)
    {
        SkyState state = _sky.Sky.State;
        Camera3D camera = GetViewport().GetCamera3D();
        // The dome replaces the CPU gradient only with a drawn current state, an active camera, no
        // flash and projected placement.
        _dome.Visible = state is { Current: not null, Drawn: true }
            && camera != null
            && !_sky.Sky.Flash
            && _sky.Sky.Placement == SkyPlacement.Projected;
        if (_dome.Visible)
        {
            SkyBackdrop.Dome(
                state.Current!,
                state.Next,
                state.Change,
                _sky.Sky.TimeOfDay,
                _sky.Sky.Colors.Fog,
                _domeLines,
                _sky.Sky.FogTime,
                _sky.Sky.LensFlareValue);
            // Dim scales every row; with Dim 0.5, a row of (0.8, 0.6, 0.4) is written as (0.4,
            // 0.3, 0.2).
            for (var i = 0; i < _domeLines.Length; i++)
            {
                Vector3 c = _domeLines[i] * _sky.Sky.Dim;
                _domeImage.SetPixel(0, i, new Color(c.X, c.Y, c.Z, 1f));
            }
            _domeTexture.Update(_domeImage);
            // Basis X, Y and Z are the camera's right, up and backward axes; the shader subtracts
            // back to get forward.
            Basis basis = camera?.GetGlobalTransformInterpolated().Basis ?? Basis.Identity;
            _domeMaterial.SetShaderParameter("right", basis.X.Normalized());
            _domeMaterial.SetShaderParameter("up", basis.Y.Normalized());
            _domeMaterial.SetShaderParameter("back", basis.Z.Normalized());
            _domeMaterial.SetShaderParameter(
                "tan_half",
                MathF.Tan(Mathf.DegToRad(camera!.Fov) / 2f));
            // Height is floored at 1 so a zero-height control cannot divide by zero.
            _domeMaterial.SetShaderParameter(
                "aspect",
                Size.X / MathF.Max(Size.Y, 1f));
        }
        // Requested every frame so _Draw reruns with the latest sky and camera.
        QueueRedraw();
    }

    public override void _Draw()
    {
        SkyState state = _sky.Sky.State;
        // Without a drawn current state or a camera, only black is painted and no sprites are
        // drawn.
        if (state.Current == null || !state.Drawn || GetViewport().GetCamera3D() is not { } camera)
        {
            DrawRect(GetRect(), Colors.Black);
            return;
        }

        var direction = DRADALIA.Views.Vectors.ToNumerics(
            (-camera.GetGlobalTransformInterpolated().Basis.Z).Normalized());
        SkyColors colors = _sky.Sky.Colors;

        // A flash still lets sprites draw over the white; with the dome visible nothing is painted
        // here, as the dome child supplies the background.
        if (_sky.Sky.Flash)
        {
            DrawRect(GetRect(), Colors.White);
        }
        else if (!_dome.Visible)
        {
            SkyBackdrop.Draw(
                state.Current,
                state.Next,
                state.Change,
                _sky.Sky.TimeOfDay,
                direction,
                colors.Fog,
                _lines,
                _sky.Sky.FogTime,
                _sky.Sky.LensFlareValue);
            for (var i = 0; i < _lines.Length; i++)
            {
                Vector3 c = _lines[i] * _sky.Sky.Dim;
                _image.SetPixel(0, i, new Color(c.X, c.Y, c.Z, 1f));
            }
            _gradient.Update(_image);
            DrawTextureRect(_gradient, GetRect(), false);
        }

        // Cleared so last frame's sprites are not redrawn; DrawSprites paints in list order, so
        // clouds collected after objects cover them.
        _sprites.Clear();
        _sky.Sky.Objects.Draw(
            _sprites,
            _sky.Sky.Clock.Time,
            direction,
            colors.Sun,
            new ImageSize(_sky.ImageSize),
            _sky.Sky.FogTime,
            1f,
            _sky.Sky.TimeOfDay);
        _sky.Sky.Clouds.Draw(
            _sprites,
            direction,
            colors.Cloud,
            new ImageSize(_sky.ImageSize),
            _sky.Sky.FogTime);
        DrawSprites(this, _sky, _sprites);
    }

    /// <summary>
    /// Each cell is split by DivRem into (column, row), its corner is column * 5 + row, and it gets
    /// two triangles. Cell 5 gives corner 6 and triangles (6, 7, 12) and (6, 12, 11).
    /// </summary>
    private static readonly int[] PatchIndices = Enumerable.Range(0, 16)
        .SelectMany(cell =>
        {
            (int column, int row) = Math.DivRem(cell, PatchCells);
            var corner = column * (PatchCells + 1) + row;
            return new[] { corner, corner + 1, corner + PatchCells + 2, corner,
                corner + PatchCells + 2, corner + PatchCells + 1 };
        })
        .ToArray();

    private static readonly Vector2[] PatchPoints = new Vector2[(PatchCells + 1) * (PatchCells + 1)];
    /// <summary>
    /// Point i sits at grid (i % 5, i / 5) scaled to 0..1; point 7 has UV (0.5, 0.25).
    /// </summary>
    private static readonly Vector2[] PatchUvs = Enumerable.Range(0, PatchPoints.Length)
        .Select(i => new Vector2(i % (PatchCells + 1), i / (PatchCells + 1)) / PatchCells)
        .ToArray();
    private static readonly Color[] PatchColors = new Color[PatchPoints.Length];

    /// <summary>
    /// Sprites use a 320 by 240 virtual screen: scale fits its height, origin centres its width. A
    /// 1920 by 1080 control gives scale 4.5 and origin x (1920 - 1440) / 2 = 240. Sprites without a
    /// texture are skipped.
    /// </summary>
    public static void DrawSprites(Control canvas, SkyView sky, List<SkySprite> sprites)
    {
        Vector2 size = canvas.Size;
        var scale = size.Y / 240f;
        Vector2 origin = new((size.X - 320f * scale) / 2f, 0f);
        foreach (SkySprite sprite in sprites)
        {
            Texture2D? texture = sky.Image(sprite.Image);
            if (texture == null)
            {
                continue;
            }
            var color = new Color(sprite.Color.X, sprite.Color.Y, sprite.Color.Z, sprite.Alpha);
            if (sprite.Patch is { } patch)
            {
                DrawPatch(canvas, texture, patch, color, origin, scale);
                continue;
            }
            var rect = new Rect2(
                origin + DRADALIA.Views.Vectors.ToGodot(sprite.At) * scale,
                texture.GetSize() * sprite.Scale * scale);
            canvas.DrawTextureRect(texture, rect, false, color);
        }
    }

    private static void DrawPatch(
        Control canvas,
        Texture2D texture,
        SkyPatch patch,
        Color color,
        Vector2 origin,
        float scale)
    {
        // Fills the shared static buffers; if any sample has no position, the whole patch is
        // dropped without drawing.
        for (var i = 0; i < PatchPoints.Length; i++)
        {
            System.Numerics.Vector2? at = patch.At(PatchUvs[i].X, PatchUvs[i].Y);
            if (at is not { } point)
            {
                return;
            }
            PatchPoints[i] = origin + DRADALIA.Views.Vectors.ToGodot(point) * scale;
            PatchColors[i] = color;
        }
        // Sends the 96 indices as textured triangles straight to the canvas item, the UVs
        // stretching the texture across the warped grid.
        RenderingServer.CanvasItemAddTriangleArray(
            canvas.GetCanvasItem(),
            PatchIndices,
            PatchPoints,
            PatchColors,
            PatchUvs,
            null,
            null,
            texture.GetRid());
    }
}
