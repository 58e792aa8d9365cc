namespace DRADALIA.Core.Sky;

/// <summary>
/// The sky's brightness and its fade towards a goal.
/// </summary>
public sealed class SkyBrightness
{
    private float _step;

    /// <summary>The sky's brightness.</summary>
    public float Value { get; private set; } = 1;

    /// <summary>The brightness it is fading to.</summary>
    public float Goal { get; private set; } = 1;

    /// <summary>Fades the sky's colour to <paramref name="goal"/> over <paramref name="ticks"/> ticks.</summary>
    public void FadeTo(float goal, float ticks)
    {
        Goal = goal;
        // When the goal equals Value, the step is zero and Step does nothing.
        _step = (goal - Value) / ticks;
    }

    /// <summary>
    /// Moves the sky <paramref name="ticks"/> ticks nearer its goal and snaps it there.
    /// Nothing is left to do once it is there.
    /// </summary>
    public void Step(int ticks = 1)
    {
        if (_step == 0) return;
        Value += _step * ticks;
        // The sign of the step sets which side counts as reached. Any overshoot snaps to Goal and
        // ends the fade.
        if (_step > 0 ? Value >= Goal : Value <= Goal) { Value = Goal; _step = 0; }
    }
}
