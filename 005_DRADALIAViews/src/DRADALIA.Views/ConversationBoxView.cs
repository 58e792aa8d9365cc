/*
 * Draws a dialogue box on a full-rect control that lets the mouse through: a DialogueBox holds the
 * layout and highlight state, and _Draw paints its panel, border, speaker portrait, line and
 * choices from that layout using the font's image sheet. Show, Accept and Point pass through to
 * the box and queue a redraw. Resizing the control, or assigning a new box, re-lays the box out to
 * the control's size. Unless StepsBox is cleared, each physics frame steps the box, and a visible
 * box with choices is redrawn every frame so the highlight blink shows.
 */
using System;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

// Draws the conversation box.
public partial class ConversationBoxView : Control
{
    private readonly PluginSet _plugins;
    private readonly UiImages _images;
    private readonly TextLayout _text;
    private readonly Texture2D? _sheet, _border;

    // Whether the view steps the box each physics frame; a flow that drives
    // the box itself clears it.
    public bool StepsBox { get; set; } = true;

    private DialogueBox _box;

    public ConversationBoxView(PluginSet plugins)
    {
        _plugins = plugins;
        _images = new UiImages(plugins);
        Name = "Conversation";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        var font = plugins.Get<FontRecord>(RecordId.Decimal("font", 0));
        _text = new TextLayout(font);
        _sheet = _images.Get(font.Image);
        _border = _images.Get(BorderImage);
        // Without the border image, the box is built for a 52 by 52 border.
        var size = _border?.GetSize() ?? new Vector2(52, 52);
        Box = new DialogueBox(_text, (int)size.X, (int)size.Y, Core.GameState.Alaron);
    }

    // A new box is sized to the view, once the view has a size.
    public DialogueBox Box
    {
        get => _box;
        set
        {
            if (ReferenceEquals(_box, value)) return;
            _box = value;
            // A zero size means the control hasn't been laid out yet; the Resized notification
            // sizes the box later.
            if (Size.X > 0 && Size.Y > 0) value.Resize((int)Size.X, (int)Size.Y);
            QueueRedraw();
        }
    }

    public void Show(Core.Scripts.ScriptPage page)
    {
        Box.Show(page);
        Visible = true;
        QueueRedraw();
    }

    public DialogueAccept Accept(Core.Scripts.ScriptRunner runner, Action<Action>? press = null)
    {
        var result = Box.Accept(runner, press);
        if (result == DialogueAccept.ShowedChoices) QueueRedraw();   // the highlight moved; the caller closes a resolution
        return result;
    }

    public void Point(int choice)
    {
        // MoveCursor takes an offset, so the difference from the current highlight lands on the
        // given choice: highlight 1, choice 3 moves by 2.
        Box.MoveCursor(choice - Box.Highlight);
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // The box re-lays out to the new size.
        if (what == NotificationResized)
        {
            Box.Resize((int)Size.X, (int)Size.Y);
            QueueRedraw();
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (StepsBox) Box.Step();                                      // the highlight blink (caller-owned step)
        if (Visible && Box.Layout is { Choices.Count: > 0 }) QueueRedraw();  // driven boxes blink too
    }

    public override void _Draw()
    {
        var sheet = Box.Layout;
        // Nothing is drawn until the box has a layout.
        if (sheet == null) return;
        _images.DrawPanel(this, sheet.Panel);
        if (_border != null) DrawTexture(_border, new Vector2(sheet.BorderX, sheet.BorderY));
        // A portrait image that can't be loaded leaves the portrait out and draws the rest.
        var picture = _images.Get(PortraitOf(sheet.Speaker));
        if (picture != null) DrawTexture(picture, new Vector2(sheet.PortraitX, sheet.PortraitY));
        if (sheet.Line is { } said) Print(said, DialogueBox.LineColor);
        for (var i = 0; i < sheet.Choices.Count; i++)
            Print(sheet.Choices[i], i == sheet.Highlight ? Box.HighlightNow : DialogueBox.ChoiceColor);
    }

    private void Print(TextBlock block, Rgba color)
    {
        // Without the font sheet, text is skipped while the panel, border and portrait still draw.
        if (_sheet == null) return;
        var printed = _text.Print(block.Text, block.X, block.Y, block.Bounds, color);
        // Each glyph copies its own region of the sheet, tinted by the glyph's colour.
        foreach (var g in printed.Glyphs)
            DrawTextureRectRegion(_sheet, new Rect2(g.X, g.Y, g.Width, g.Height),
                new Rect2(g.SourceX, g.SourceY, g.Width, g.Height), UiPainter.Color8(g.Color));
    }

    // A speaker without a portrait shows the fallback portrait.
    private static readonly RecordId BorderImage = RecordId.Hex("image", 0xDF);
    private static readonly RecordId FallbackPortrait = RecordId.Hex("image", 0x125);

    /// <summary>
    /// A null speaker, a speaker without a DbRecord, or a record without a portrait all give the
    /// fallback.
    /// </summary>
    private RecordId PortraitOf(RecordId? speaker) =>
        speaker is { } s && _plugins.TryGet<DbRecord>(s)?.Portrait is { } portrait
            ? portrait : FallbackPortrait;
}
