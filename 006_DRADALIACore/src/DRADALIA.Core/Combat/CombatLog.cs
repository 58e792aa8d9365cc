using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The combat log window and the line it shows. A locked line wins over a held one, and a
/// held one over the shown one.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><see cref="Shown"/> — the ordinary line.</description></item>
/// <item><description><see cref="Hold"/> — shown for <see cref="HoldTicks"/> ticks, then the
/// window falls back to what was under it.</description></item>
/// <item><description><see cref="Locked"/>/<see cref="LockedPortrait"/> — once locked, the line
/// stays and later <see cref="Show"/> calls no longer change <see cref="Shown"/>.</description></item>
/// </list>
/// </remarks>
public sealed class CombatLog
{
    /// <summary>How many ticks a held line stays up.</summary>
    public const int HoldTicks = 60;

    /// <summary>Every line the window showed, in order.</summary>
    private readonly List<string> _history = new List<string>();

    /// <summary>The last text recorded, so a line is only reported when it changes.</summary>
    private string _said = " ";

    /// <summary>The ordinary line; never <c>null</c>.</summary>
    public string Shown { get; private set; } = " ";

    /// <summary>The line <see cref="Flush"/> shows next.</summary>
    public string Queued { get; private set; } = "";

    /// <summary>A line waiting behind <see cref="Queued"/>; <see cref="Flush"/> promotes it.</summary>
    public string Third { get; private set; } = "";

    /// <summary>Whether <see cref="Third"/> is waiting to be promoted.</summary>
    public bool ThirdWaiting { get; private set; }

    /// <summary>
    /// Nothing here clears _locked, so once a line is locked it stays for the life of this log.
    /// </summary>
    public bool Locked => _locked != null;
    private string? _locked;

    /// <summary>What the window shows now.</summary>
    public string Text => _locked ?? Hold ?? Shown;

    /// <summary>
    /// The held line, or null. It shows over Shown until StepHold has counted HoldTicks ticks.
    /// </summary>
    public string? Hold { get; private set; }
    private int _held;

    /// <summary>The portrait shown beside the locked line, if any.</summary>
    public RecordId? LockedPortrait { get; private set; }

    /// <summary>Locks the window on <paramref name="line"/>; only the first lock takes effect.</summary>
    public void Lock(string line, RecordId? portrait)
    {
        if (Locked) return;       // the first set holds through every later Locked tick
        Shown = line;
        _locked = line;
        LockedPortrait = portrait;
        Said();
    }

    /// <summary>Shows <paramref name="line"/> unless the window is locked.</summary>
    public void Show(string line)
    {
        // Said still runs while locked, but Text does not change then, so nothing is recorded.
        if (!Locked) Shown = line;
        Said();
    }

    /// <summary>Sets the line <see cref="Flush"/> shows next.</summary>
    public void Queue(string line) => Queued = line;

    /// <summary>Sets a line to wait behind <see cref="Queued"/>; see <see cref="Third"/>.</summary>
    public void QueueThird(string line)
    {
        Third = line;
        ThirdWaiting = true;
    }

    /// <summary>Promotes a waiting <see cref="Third"/> into <see cref="Queued"/>, then shows
    /// <see cref="Queued"/>.</summary>
    public void Flush()
    {
        // Third replaces Queued before the show, not after. Queued keeps its value, so a second
        // Flush shows the same line again, and Said drops that repeat.
        if (ThirdWaiting)
        {
            Queued = Third;
            ThirdWaiting = false;
        }

        Show(Queued);
    }

    /// <summary>Holds <paramref name="line"/> on the window for <see cref="HoldTicks"/> ticks.</summary>
    public void HoldOn(string line)
    {
        Hold = line;
        // Holding again restarts the clock, even when a hold is already up.
        _held = 0;
        Said();
    }

    /// <summary>One tick of the hold's clock: <c>false</c> when no line is held any more.</summary>
    public bool StepHold()
    {
        if (Hold == null) return false;
        // After HoldOn, calls 1 to 59 return true and call 60 clears the hold, so a held line
        // stays up for exactly HoldTicks calls.
        if (++_held < HoldTicks) return true;
        Hold = null;
        Said();
        return false;
    }

    /// <summary>Receives a <see cref="LogLine"/> on every change of <see cref="Text"/>.</summary>
    internal Action<CombatCue>? Cue { get; set; }

    public IReadOnlyList<string> History => _history;

    /// <summary>Records <see cref="Text"/> if it changed.</summary>
    private void Said()
    {
        // _said starts as " ", the same as Shown, so the first blank window is never reported. Any
        // repeat of the current text is also dropped.
        var said = Text;
        if (said == _said) return;
        _said = said;
        _history.Add(said);
        Cue?.Invoke(new LogLine(said));
    }
}
