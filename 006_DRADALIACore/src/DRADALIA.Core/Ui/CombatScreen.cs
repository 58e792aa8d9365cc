/*
 * Builds the combat HUD radar: a ring sprite plus one small colored dot per live combatant, placed
 * around an anchor combatant and rotated by the camera's facing. Dots that fall outside the radar
 * radius are pinned to the edge and dimmed. During targeting states, selected targets throb and
 * all others dim. StepFrame must be called each frame to advance the pulse that Throb uses.
 */
using DRADALIA.Core.Combat;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed record CombatScreen(
	CombatLogBoxLayout Log,
    HudSprite RadarRing,
    IReadOnlyList<HudFill> RadarDots,
    IReadOnlyList<HudSprite> Frames,
    IReadOnlyList<HudSprite> Portraits,
    IReadOnlyList<HudFill> HpBars
);

public sealed class CombatRadar
{
    /// <summary>
    /// Pulse starts at 0 and first steps down by 4.
    /// </summary>
    public CombatRadar() { Pulse = 0; _step = -4; }
    public const int X = 274, Y = 199;
    public static readonly RecordId RingImage = HudSprite.Id(27);
    public static readonly Rgba Owner = new(150, 150, 0, 164);
    public static readonly Rgba Party = new(0, 150, 0, 164);
    public static readonly Rgba Others = new(150, 0, 0, 164);
    public const byte Alpha = 164;
    public const float Scale = 0.5f;
    public const float Radius = 20f;

    public int Pulse { get; private set; }
    int _step;
    public void StepFrame()
    {
        // Pulse bounces between -150 and 0. For example, -148 plus -4 gives -152, which is clamped
        // to -150, and the step becomes +4.
        Pulse += _step;
        if (Pulse < -150) { Pulse = -150; _step = -_step; }
        else if (Pulse > 0) { Pulse = 0; _step = -_step; }
    }

    /// <summary>
    /// Halves each color channel and keeps alpha, so 150 becomes 75.
    /// </summary>
    internal static Rgba Dim(Rgba c) { c.R >>= 1; c.G >>= 1; c.B >>= 1; return c; }
    public HudSprite Ring(int x, int y) => new HudSprite(
        RingImage, X - 274 + 245 + x, Y - 199 + 170 + y, 1f, new Rgba(255, 255, 255, Alpha));

    public IReadOnlyList<HudFill> Draw(Combat.Battle battle, int x, int y, CombatState? state = null)
    {
        var dots = new List<HudFill>();
        // With no usable anchor, the radar shows no dots.
        var anchor = battle.CameraOwner is { Freed: false } owner ? owner : battle.Current;
        if (anchor == null) return dots;
        var look = battle.CombatCamera?.Camera.LookXZ ?? System.Numerics.Vector2.UnitX;
        var view = anchor.Body.Sphere.Position;
        var s = state ?? battle.State;
        var select = s is CombatState.TargetSpell or CombatState.PlaceArea or CombatState.TargetThrown;
        foreach (var c in battle.Combatants.Where(c => !c.Freed))
        {
            var (px, py, capped) = Place(c.Body.Sphere.Position - view, look);
            var color = c == anchor ? Owner : c.Slot < battle.PartySize ? Party : Others;
            if (capped) color = Dim(color);
            // In targeting states this recolors a color that may already be dimmed, so an
            // out-of-range, unselected dot ends up at a quarter of its brightness.
            if (select) color = battle.Marks(c.Slot).HasFlag(TargetMarks.SpellSelected) ? Throb(color) : Dim(color);
            // Radar Y points up, while screen Y grows downward.
            dots.Add(new HudFill(X + px + x, Y - py + y, 2, 2, color));
        }
        return dots;
    }
    public static (int X, int Y, bool Capped) Place(System.Numerics.Vector3 offset, System.Numerics.Vector2 look)
    {
        // Look's X acts as the sine and Y as the cosine. With look UnitX and an offset of
        // (60,0,0), the point becomes (0,30), which is longer than 20 and is clamped to (0,20).
        var sin = look.X;
        var cos = look.Y;
        var place = new System.Numerics.Vector2(
            (offset.X * -cos + offset.Z * sin) * Scale,
            (offset.X * sin + offset.Z * cos) * Scale);
        var capped = place.Length() > Radius;
        if (capped) place = System.Numerics.Vector2.Normalize(place) * Radius;
        return ((int)place.X, (int)place.Y, capped);
    }
    /// <summary>
    /// Adds the non-positive Pulse only to nonzero channels, flooring at 0, so the hue is kept.
    /// </summary>
    Rgba Throb(Rgba c) => new(
        c.R == 0 ? (byte)0 : (byte)Math.Max(0, c.R + Pulse),
        c.G == 0 ? (byte)0 : (byte)Math.Max(0, c.G + Pulse),
        c.B == 0 ? (byte)0 : (byte)Math.Max(0, c.B + Pulse),
        c.A);
}
