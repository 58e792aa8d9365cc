using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Assets;

public static class ExtrasKeys
{
    public const string ScrollingTextures = "scrollingTextures";
    public const string AmbientLight = "ambientLight";
    public const string ParticleEmitters = "particleEmitters";
    public const string StillAnimations = "stillAnimations";
    public const string Mirrors = "mirrors";
    public const string Transform = "transform";
    public const string Pivot = "pivot";
    public const string Billboard = "billboard";
    public const string Facing = "facing";
    public const string Borg6 = "borg6";
    public const string Length = "length";
    public const string Borg1 = "borg1";
    public const string Borg2Flags = "borg2Flags";
    public const string Width = "width";
    public const string Move = "move";
    public const string Loads = "loads";
    public const string Color = "color";
}
