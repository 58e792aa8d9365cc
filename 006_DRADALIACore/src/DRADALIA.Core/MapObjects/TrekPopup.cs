using System.Collections.Generic;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

/// <summary>A popup drawn over the picture: a message, a damage notice, or a choice. It is never saved.</summary>
public sealed class TrekPopup
{
    /// <summary>
    /// Step advances this pulse once a frame; Highlight reads it.
    /// </summary>
    private readonly MenuPulse _pulse = new(2, 20);
    /// <summary>
    /// Choices returns this empty list on writing, so callers never see null.
    /// </summary>
    private readonly MenuList<string> _noChoices = new([], int.MaxValue);

    /// <summary>
    /// Only Message, Damage and Choice build popups, and each sets exactly one of body and
    /// question. Wrap relies on this, dereferencing Question whenever Body is null.
    /// </summary>
    private TrekPopup(TrekPopupKind kind, MenuMessage? body, MenuChoice? question, Rgba color)
    {
        Kind = kind;
        Body = body;
        Question = question;
        Color = color;
    }

    /// <summary>The colour of plain messages.</summary>
    public static readonly Rgba OffWhite = MenuMessage.Color;

    /// <summary>The colour of damage notices.</summary>
    public static readonly Rgba White = MenuMessage.White;

    /// <summary>A pale green.</summary>
    public static readonly Rgba PaleGreen = new(0xE1, 0xFF, 0xE1, 0xFF);

    /// <summary>
    /// Which factory made the popup: Message, Damage or Choice.
    /// </summary>
    public TrekPopupKind Kind { get; }

    /// <summary>Writing. Null on a question.</summary>
    public MenuMessage? Body { get; }

    /// <summary>A question. Null on writing.</summary>
    public MenuChoice? Question { get; }

    /// <summary>The writing, or the question's text.</summary>
    public string? Text => Body?.Text ?? Question?.Text;

    /// <summary>The longest line kept together before it wraps.</summary>
    public int Wrap => Body?.Wrap ?? Question!.Width;

    /// <summary>The colour of the popup's text.</summary>
    public Rgba Color { get; }

    /// <summary>The answers of a question; empty on writing.</summary>
    public MenuList<string> Choices => Question?.Choices ?? _noChoices;

    /// <summary>The gap between the answers; 0 on writing.</summary>
    public int Gap => Question?.Gap ?? 0;

    /// <summary>The highlight now; the shell asks once a frame while the popup shows.</summary>
    public Rgba Highlight => _pulse.Now(MenuPulse.ScrollFrom, MenuPulse.ScrollTo);

    /// <summary>Advances the highlight pulse by one frame.</summary>
    public void Step() => _pulse.Step();

    /// <summary>Writing put on the picture.</summary>
    public static TrekPopup Message(string text, int wrap = 150) => new(TrekPopupKind.Message, new MenuMessage(text, Wrap: wrap), null, OffWhite);

    /// <summary>A damage notice: unwrapped, in white.</summary>
    public static TrekPopup Damage(string text) => new(TrekPopupKind.Damage, new MenuMessage(text, Wrap: int.MaxValue), null, White);

    /// <summary>A question with its answers, all in `color`.</summary>
    public static TrekPopup Choice(string text, int width, int gap, Rgba color, IReadOnlyList<string> choices)
        => new(TrekPopupKind.Choice, null, new MenuChoice(text, width, gap, color, color, new MenuList<string>(choices, int.MaxValue)), color);
}
