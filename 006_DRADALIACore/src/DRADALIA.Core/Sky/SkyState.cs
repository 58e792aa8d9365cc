using DRADALIA.Core.Calendar;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The sky as the client is seeing it, including the gradual change from one colour of sky
/// to another.
/// </summary>
public sealed class SkyState
{
    /// <summary>
    /// How many ticks the sky takes to give way to another one completely.
    /// </summary>
    public const int ChangeTicks = 600;
    private SkyGradient? _next;
    /// <summary>
    /// The sky being shown now.
    /// </summary>
    public SkyGradient? Current { get; private set; }
    /// <summary>
    /// Whether that sky is drawn as blocks, which blends fog into it.
    /// </summary>
    public bool Drawn { get; private set; }
    /// <summary>
    /// The sky it is changing to, or <see langword="null"/> when it is not changing.
    /// </summary>
    public SkyGradient? Next => Changing ? _next : null;
    /// <summary>
    /// Whether it is changing from one sky to another.
    /// </summary>
    public bool Changing { get; private set; }
    /// <summary>
    /// How far the change has gone, from nought to one.
    /// </summary>
    public float Change { get; private set; }
    /// <summary>
    /// Takes a new sky, changing to it gradually when the one it had was being shown and is
    /// only a change of colour.
    /// </summary>
    public void Choose(SkyGradient gradient, bool drawn, bool gradual = true)
    {
        // Any choice cancels a change under way, even when nothing else changes.
        Change = 0;
        Changing = false;
        // Skies are compared by reference, not by their colours.
        if (ReferenceEquals(gradient, Current) && drawn == Drawn) return;
        // The first sky, a switch between drawn and not drawn, or a non-gradual choice takes
        // effect at once.
        if (!gradual || Current == null || drawn != Drawn)
        {
            Current = gradient;
            Drawn = drawn;
        }
        else
        {
            // Current keeps showing until Step finishes the change.
            _next = gradient;
            Changing = true;
        }
    }
    /// <summary>
    /// Changes to the sky of a new place, gradually while a drawn sky stays drawn, and at
    /// once otherwise, taking the rain sky when the weather wants it.
    /// </summary>
    public void Enter(SkyGradient terrain, bool drawn, SkyGradient? rain, Weather weather,
     bool atOnce = false)
    {
        // Only a drawn sky staying drawn changes gradually, and then the rain sky is not
        // considered.
        if (!atOnce && Current != null && Drawn == drawn && Drawn)
        {
            // While the weather holds the sky, the current sky and any change under way stay.
            if (!weather.HoldsSky) Choose(terrain, drawn);
            return;
        }
        if (drawn && rain != null && weather.WantsRainSky) Choose(rain, drawn, false);
        else Choose(terrain, drawn, false);
    }
    /// <summary>
    /// Moves the change along.
    /// </summary>
    public void Step(int ticks = 1)
    {
        if (!Changing) return;
        // With 600 change ticks, Step(150) moves the change a quarter of the way.
        Change += ticks / (float)ChangeTicks;
        if (Change < 1) return;
        // Any overshoot past one is dropped.
        Current = _next;
        Change = 0;
        Changing = false;
    }
    /// <summary>
    /// The colours of the sky now, blended across a change that is under way.
    /// </summary>
    public SkyColors Colors(float timeOfDay)
        => Current is { } gradient ? SkyColors.At(gradient, Next, Change, timeOfDay)
         : throw new InvalidOperationException("No sky has been chosen.");
}
