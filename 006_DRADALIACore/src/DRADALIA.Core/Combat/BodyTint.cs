using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>
/// A caster's body, reddened from the waist up for the life of a red enemy bubble (r11
/// 205289-205340): a level easing toward on and off at its own net rate, and a mix colour
/// folded into the sky each frame.
/// </summary>
public sealed class BodyTint
{
    /// <summary>How far the skin has gone over, zero when never tinted.</summary>
    public float Level { get; private set; }

    /// <summary>The step added a frame; negative while going back.</summary>
    public float Rate { get; private set; }

    /// <summary>The colour eased towards (the 4 bytes at the end of the bubble script).</summary>
    public Vector3 Colour { get; private set; }

    /// <summary>A caster coming on, reached in the alotted ticks.</summary>
    public void Set(float ticks, Vector3 colour)
    {
        // Only Set changes the colour; Clear keeps the last one, so the fade runs back from the
        // same tint.
        Colour = colour;
        // 20 ticks gives 0.05 a frame. Zero ticks gives positive infinity, which Step clamps to
        // full in one frame.
        Rate = 1f / ticks;
    }

    /// <summary>A caster's mix fading, reaching it in the alotted ticks.</summary>
    public void Clear(float ticks) => Rate = -1f / ticks;

    /// <summary>The level this frame: clamped at one and at zero, the rate stopping at either end.</summary>
    public void Step(int ticks = 1)
    {
        // A body never tinted skips the arithmetic.
        if (Rate == 0 && Level == 0)
            return;
        Level += Rate * ticks;
        // Zeroing Rate at either end stops the easing, so a finished tint holds until the next Set
        // or Clear.
        if (Level > 1)
        {
            Level = 1;
            Rate = 0;
        }
        if (Level < 0)
        {
            Level = 0;
            Rate = 0;
        }
    }

    /// <summary>The day's sky a frame's lighting is worked from, dyed and faded with the body (r13 443-448).</summary>
    public Vector3 Ambient(Vector3 sky, float fade) => Rate == 0 && Level == 0 ? sky * fade :
        Vector3.Clamp((sky + (Colour - sky) * Level) * fade, Vector3.Zero, Vector3.One);

    /// <summary>A battle's end, so nothing leaks into the field.</summary>
    public void Reset()
    {
        // Colour is cleared as well, so a later Clear without a Set eases towards black.
        Level = 0;
        Rate = 0;
        Colour = default;
    }
}

/// <summary>
/// A character standing with the party's item in hand rather than where a fight stages it:
/// the scene the hand is drawn from, and a lift in scene units off the surface.
/// </summary>
public readonly record struct HeldModel(RecordId Scene, int Locator, float Raise = 0);
