/*
 * Draws the journal book as a 320×240 frame centred in the view, with everything scaled by the
 * journal's alpha. Entries are drawn clipped to the page between y 30 and 220. Strips of the book
 * image are then painted back over the top and bottom of the page, more opaque toward the edges,
 * so the text fades out there. The scroll arrows appear only once the journal is fully opaque.
 */
using DRADALIA.Core.Ui;
using Godot;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Game;

public partial class JournalView : Control
{
  private const int FrameWidth = 320, FrameHeight = 240;
  private const int FadeLeft = 62, FadeRight = 245;
  private static readonly Godot.Vector2I BookUp = new(247, 30), BookDown = new(247, 184);
  /// <summary>
  /// Bands of rows from Top to Bottom are overdrawn with the book at Alpha times the journal alpha,
  /// 0.75 at the outer edges and 0.125 nearest the text.
  /// </summary>
  private static readonly (int Top, int Bottom, float Alpha)[] EdgeFades =
    [(28, 33, 0.75f), (33, 35, 0.5f), (35, 37, 0.25f), (37, 40, 0.125f),
     (210, 213, 0.125f), (213, 215, 0.25f), (215, 217, 0.5f), (217, 220, 0.75f)];

  private readonly UiPainter _ui;

  public JournalView(PluginSet plugins)
  {
    _ui = new UiPainter(plugins);
    Name = "Journal";
    MouseFilter = MouseFilterEnum.Ignore;
  }

  public JournalMenu? Journal { get; set; }
  /// <summary>
  /// Maps the 0–255 alpha to 0–1, and gives 0 when no journal is set.
  /// </summary>
  public float Shown => Journal?.Alpha / 255f ?? 0;

  public override void _Notification(int what)
  {
    // The centring offset depends on Size, so a resize needs a redraw.
    if (what == NotificationResized) QueueRedraw();
  }

  public override void _Draw()
  {
    var j = Journal;
    if (j is null) return;
    var p = (Vector2I)Size;
    /// The frame is drawn centred in the view.
    DrawSetTransform((p - new Godot.Vector2I(FrameWidth, FrameHeight)) / 2);
    var faded = j.Alpha / 255f;
    _ui.Image(this, MenuImages.Book, 0, 0, color: new Rgba(255, 255, 255, (byte)j.Alpha));
    var wall = new ScreenRect(FadeLeft + 2, 30, FadeRight, 220);
    foreach (var item in j.Items)
    {
      var top = j.ScreenTop(item);
      // Entries entirely outside rows 30–220 are skipped; for example, one with top 25 and height
      // 5 ends at 30 and is not drawn.
      if (top + item.Height <= 30 || top >= 220) continue;
      var color = item.Newest ? JournalMenu.NewestColor : JournalMenu.TextColor;
      _ui.Text(this, _ui.Main, item.Text, FadeLeft + 2, top, wall, color with { A = (byte)(color.A * faded) });
    }
    foreach (var (from, to, alpha) in EdgeFades)
      _ui.Cut(this, MenuImages.Book, new Rect2I(FadeLeft, from, FadeRight - FadeLeft, to - from),
        FadeLeft, from, color: new Rgba(255, 255, 255, (byte)(j.Alpha * alpha)));
    if (j.Alpha < 255) return;
    var arrow = WorldMenu.TextColor;
    _ui.Image(this, MenuImages.BookUp, BookUp.X, BookUp.Y, color: arrow with { A = (byte)j.UpArrow });
    _ui.Image(this, MenuImages.BookDown, BookDown.X, BookDown.Y, color: arrow with { A = (byte)j.DownArrow });
  }
}
