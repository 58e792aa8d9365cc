using Godot;
using DRADALIA.Core.Sky;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// <summary>
/// The colors on their way to the screen: a color-correction ramp from sRGB to linear
/// for the 3D environment, and a full-screen pass that encodes the canvas back to sRGB.
/// </summary>
internal static class OnScreenOutput
{
    private const int Entries = 4096;
    public static void Apply(Godot.Environment environment)
    {
        var ramp = Image.CreateEmpty(Entries, 1, false, Image.Format.Rgbf);
        for (var i = 0; i < Entries; i++)
        {
            // Dividing by Entries - 1 makes the ramp run from 0 to 1 inclusive: entry 0 is 0 and
            // entry 4095 is exactly 1.
            var value = i / (Entries - 1f);
            var srgb = new Color(value, value, value, 1f).SrgbToLinear();
            ramp.SetPixel(i, 0, srgb);
        }
        // Without this flag, the color-correction texture is ignored.
        environment.AdjustmentEnabled = true;
        environment.AdjustmentColorCorrection = ImageTexture.CreateFromImage(ramp);
    }
    /// <summary>
    /// A full-screen rectangle that encodes what is behind it from linear to sRGB.
    /// </summary>
    public static Godot.Control BackgroundEncoder()
    {
        var encode = new ColorRect();
        encode.Name = "Encode";
        encode.Material = new ShaderMaterial { Shader = OnScreenOutput.EncodeShader };
        encode.MouseFilter = Control.MouseFilterEnum.Ignore;
        encode.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return encode;
    }
    /// <summary>
    /// This is sRGB encoding. Linear values below 0.0031308 are scaled by 12.92, and the rest
    /// follow the 1/2.4 power curve, so 0.5 encodes to about 0.735. Alpha is always 1.
    /// </summary>
    private static readonly Shader EncodeShader = new Shader
    {
        Code = """
            shader_type canvas_item;

            uniform sampler2D screen : hint_screen_texture, filter_nearest;

            void fragment() {
            	vec3 c = texture(screen, SCREEN_UV).rgb;
            	COLOR = vec4(mix(1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, c * 12.92, lessThan(c, vec3(0.0031308))), 1.0);
            }
            """
    };
}
