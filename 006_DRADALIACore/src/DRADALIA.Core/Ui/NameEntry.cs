namespace DRADALIA.Core.Ui;

using System.Text;
using DRADALIA.Plugins.Records;

/// <summary>
/// The new character's name screen: a keypad of the letters, the digits,
/// some signs, and three keys that act rather than write, the key under the
/// cursor shown in the name's current slot.
/// </summary>
public sealed class NameEntry
{
    public const int MaxLength = 10;
    public const int Columns = 13;

    /// <summary>The board's keys, row by row.</summary>
    public const string Keys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<>|*_^\"'()!- ~`\\";

    /// <summary>The keys that rub out, cancel, and take the name as typed.</summary>
    public const char RubOutKey = '~', CancelKey = '`', OkKey = '\\';

    private readonly StringBuilder _name;
    private char? _kept;

    /// <summary>The two colours the highlight pulses between.</summary>
    public static readonly Rgba PulseFrom = new(95, 95, 95, 255), PulseTo = new(230, 230, 230, 255);

    /// <summary>The highlight's pulse.</summary>
    public MenuPulse Pulse { get; } = new MenuPulse(1, 27, 27, 11);

    /// <param name="name">A name already typed, which the cursor resumes at.</param>
    public NameEntry(string name)
    {
        _name = new StringBuilder(name.Length > MaxLength ? name[..MaxLength] : name);
        Slot = Math.Min(_name.Length, MaxLength - 1);
        Key = Keys.IndexOf(OkKey);
        Keep();
    }

    /// <summary>The name as typed so far.</summary>
    public string Name => _name.ToString();

    /// <summary>The letter the cursor is at in the name.</summary>
    public int Slot { get; private set; }

    /// <summary>The key the cursor is at on the board.</summary>
    public int Key { get; private set; }

    /// <summary>The name confirm took, or null while still typing or cancelled.</summary>
    public string? Chosen { get; private set; }

    public bool Cancelled { get; private set; }
    public bool Closed => Cancelled || Chosen is not null;

    /// <summary>Another screen frame's pulse.</summary>
    public void Step() => Pulse.Step();

    /// <summary>Sideways through the keys in order, up and down keeping the column, wrapping round.</summary>
    public void Move(int dx, int dy)
    {
        int rows = (Keys.Length + Columns - 1) / Columns;
        int row = Key / Columns, column = Key % Columns;
        if (dx != 0)
            Key = ((Key + dx) % Keys.Length + Keys.Length) % Keys.Length;
        else
        {
            row = ((row + dy) % rows + rows) % rows;
            Key = Math.Min(row * Columns + column, Keys.Length - 1);
        }
        Write();
    }

    /// <summary>A key clicked on the board, jumping the cursor to it.</summary>
    public void Point(int key)
    {
        Key = Math.Clamp(key, 0, Keys.Length - 1);
        Write();
    }

    /// <summary>
    /// Writes the key the cursor is at, or does what it is for: rubbing out,
    /// cancelling, or taking the name as typed.
    /// </summary>
    public void Accept()
    {
        switch (Keys[Key])
        {
            case RubOutKey: RubOut(); break;
            case CancelKey: Cancelled = true; break;
            case OkKey: Confirm(); break;
            default: Type(Keys[Key]); break;
        }
    }

    /// <summary>On the confirm key, takes the name; elsewhere, puts the cursor on the confirm key.</summary>
    public void Start()
    {
        if (Keys[Key] == OkKey) Confirm();
        else
        {
            Key = Keys.IndexOf(OkKey);
            Restore();
        }
    }

    /// <summary>Backing out, as Escape.</summary>
    public void Back() => Cancelled = true;

    /// <summary>
    /// A key typed: the letter in the slot the cursor is at, and the cursor
    /// on into the next slot.
    /// </summary>
    /// <returns>Whether the key was one of the board's writing keys.</returns>
    public bool Type(char c)
    {
        char letter = char.ToUpperInvariant(c);
        int key = Keys.IndexOf(letter);
        if (key < 0 || key >= Keys.Length - 3) return false;
        Key = key;
        Write();
        Slot = Math.Min(Slot + 1, MaxLength - 1);
        Keep();
        return true;
    }

    /// <summary>Rubs out the name's last letter.</summary>
    public void RubOut()
    {
        Restore();
        if (_name.Length > 0) _name.Remove(_name.Length - 1, 1);
        Slot = Math.Min(_name.Length, MaxLength - 1);
        Keep();
    }

    /// <summary>The name as it stands, confirmed, or cancelled if it is empty.</summary>
    public void Confirm()
    {
        Restore();
        string chosen = _name.ToString().Trim();
        if (chosen.Length > 0) Chosen = chosen;
        else Cancelled = true;
    }

    /// <summary>
    /// What the cursor's key puts in its slot: upper case at the start of a
    /// word, lower case elsewhere; a command key instead puts back what the
    /// slot held.
    /// </summary>
    private void Write()
    {
        char key = Keys[Key];
        if (key is OkKey or CancelKey or RubOutKey)
        {
            Restore();
            return;
        }
        key = Slot == 0 || _name[Slot - 1] == ' ' ? char.ToUpperInvariant(key) : char.ToLowerInvariant(key);
        if (Slot < _name.Length) _name[Slot] = key;
        else _name.Append(key);
    }

    /// <summary>The letter the slot holds before the cursor's key takes it.</summary>
    private void Keep() => _kept = Slot < _name.Length ? _name[Slot] : null;

    /// <summary>The slot put back to what it held.</summary>
    private void Restore()
    {
        if (_kept is { } kept) _name[Slot] = kept;
        else if (Slot < _name.Length) _name.Length = Slot;
    }
}
