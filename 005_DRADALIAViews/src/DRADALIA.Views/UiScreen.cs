/*
 * Renders a UI into an offscreen SubViewport and draws its texture inside this control, scaled to
 * fit and centred, through a shader that picks how source pixels are reconstructed. Fit sizes the
 * viewport, Canvas and backdrop to the height in Lines and a width no narrower than 4:3, and runs
 * again on each resize. ScreenRect gives the fitted on-screen rectangle, which both _Draw and
 * mouse forwarding use. Until the first resize or Lines assignment, the viewport stays at 320 by
 * 240.
 */
using System;
using Godot;
using DRADALIA.Core.Ui;

namespace DRADALIA.Views;

/// Presents a fixed 4:3 canvas in the already-scaled aperture. Slots discover Canvas and touch nothing of the
/// viewport, filter, or capture machinery.
public partial class UiScreen : Control
{
    public const int Width = 320;
    public const int Height = 240;

    /// <summary>
    /// Mode 0 fetches the nearest texel. Mode 1 doubles horizontal resolution: even half-columns
    /// take the left texel, and odd ones average it with its right neighbour, clamped at the edge.
    /// Any other mode uses the sampler's linear filtering.
    /// </summary>
    private const string ShaderCode = """
        shader_type canvas_item;
        render_mode blend_premul_alpha;

        uniform int mode = 1;

        vec4 texel(sampler2D screen, ivec2 at, ivec2 size) {
            return texelFetch(screen, clamp(at, ivec2(0), size - 1), 0);
        }

        void fragment() {
            ivec2 size = textureSize(TEXTURE, 0);
            vec2 at = UV * vec2(size);
            int y = int(at.y);
            if (mode == 0) {
                COLOR = texel(TEXTURE, ivec2(int(at.x), y), size);
            } else if (mode == 1) {
                int column = int(at.x * 2.0);
                int x = column / 2;
                vec4 left = texel(TEXTURE, ivec2(x, y), size);
                COLOR = column % 2 == 0 ? left : (left + texel(TEXTURE, ivec2(x + 1, y), size)) * 0.5;
            } else {
                COLOR = texture(TEXTURE, UV);
            }
        }
        """;

    private static readonly Shader Shader = new Shader { Code = ShaderCode };

    private readonly SubViewport _viewport;
    private readonly ShaderMaterial _material;
    private readonly ColorRect _backdrop;
    private UiFilter _filter;
    private int _lines;

    public UiScreen()
    {
        _viewport = new SubViewport
        {
            Size = new Vector2I(Width, Height),
            TransparentBg = true,
            Disable3D = true,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Linear,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        _material = new ShaderMaterial { Shader = Shader };
        _backdrop = new ColorRect
        {
            Name = "Backdrop",
            Size = new Vector2(Width, Height),
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // Set directly rather than through Lines, because Fit touches Canvas, which is not yet
        // assigned here.
        _lines = Height;

        Name = "UI screen";
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        Material = _material;

        Canvas = new Control { Name = "Canvas", Size = new Vector2(Width, Height), MouseFilter = MouseFilterEnum.Ignore };
        Canvas.AddChild(_backdrop);
        _viewport.AddChild(Canvas);
        AddChild(_viewport);
        // Goes through the setter so the shader's mode uniform matches _filter from the start.
        Filter = UiFilter.VideoOut;
    }

    public Control Canvas { get; }

    /// Active display height in canvas pixels. The viewport rebuilds to at least a 4:3 width for that height,
    /// widening to match the aperture's aspect.
    public int Lines { get => _lines; set { _lines = Math.Max(value, 1); Fit(); } }

    public Vector2I CanvasSize => _viewport.Size;

    /// Swap source reconstruction without rebuilding.
    public UiFilter Filter
    {
        get => _filter;
        set
        {
            _filter = value;
            _material.SetShaderParameter("mode", (int)value);
        }
    }

    /// Letterbox fill behind the canvas (alpha zero hides it).
    public Color Backdrop
    {
        get => _backdrop.Color;
        set { _backdrop.Color = value; _backdrop.Visible = value.A > 0f; }
    }

    /// Where the canvas landed on screen once fitted - what forwarding maps through.
    public Rect2 ScreenRect
    {
        get
        {
            var c = (Vector2)CanvasSize;
            // The canvas gets one uniform scale that fits it inside the control, centred. For a
            // 320 by 240 canvas in a 1000 by 600 control the scale is 2.5, giving 800 by 600 at
            // (100, 0).
            float scale = Math.Min(Size.X / c.X, Size.Y / c.Y);
            var shown = c * scale;
            return new Rect2((Size - shown) / 2f, shown);
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            Fit();
        }
    }

    private void Fit()
    {
        int useHeight = Lines;
        int useWidth = Size.Y > 0f
            ? Math.Max((int)Math.Round(useHeight * 4.0 / 3.0), (int)Math.Round(useHeight * Size.X / Size.Y))
            : (int)Math.Round(useHeight * 4.0 / 3.0);
        var target = new Vector2I(useWidth, useHeight);
        // Only a changed size resizes the three nodes, but a redraw is queued either way so the
        // new ScreenRect is drawn.
        if (_viewport.Size != target)
        {
            _viewport.Size = target;
            Canvas.Size = target;
            _backdrop.Size = target;
        }

        QueueRedraw();
    }

    /// Whether the UI forwards mouse to slots.
    public bool ForwardsMouse
    {
        get => MouseFilter != MouseFilterEnum.Ignore;
        set => MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouse mouse)
        {
            return;
        }

        var rect = ScreenRect;
        // A zero-sized rectangle would divide by zero in the mapping below.
        if (rect.Size.X <= 0f || rect.Size.Y <= 0f)
        {
            return;
        }

        // The copy leaves the original event unchanged. Its position is mapped from control-local
        // coordinates into canvas pixels, so in the example above (500, 300) becomes (160, 120).
        var inner = (InputEventMouse)mouse.Duplicate();
        inner.Position = (mouse.Position - rect.Position) / rect.Size * (Vector2)CanvasSize;
        inner.GlobalPosition = inner.Position;
        _viewport.PushInput(inner, true);

        // Swallow the aperture's own input.
        AcceptEvent();
    }

    /// The current render's pixels.
    public Image? Capture() => _viewport.GetTexture().GetImage();

    /// <summary>
    /// The material's shader applies the chosen filter while this texture is drawn.
    /// </summary>
    public override void _Draw() =>
        DrawTextureRect(_viewport.GetTexture(), ScreenRect, false);
}
