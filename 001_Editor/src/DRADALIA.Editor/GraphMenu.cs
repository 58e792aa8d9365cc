using Godot;

namespace DRADALIA.Editor;

/// <summary>Moves a graph's zoom menu to the bottom, just left of the minimap.</summary>
internal static class GraphMenu
{
    private const float Margin = 12;

    /// <summary>Pins the menu's frame to the bottom-right of the graph, beside the minimap.</summary>
    /// <remarks>
    /// The frame with its own size: anchored to the corner and grown up and left from there.
    /// </remarks>
    public static void MoveToBottom(GraphEdit graph)
    {
        var menu = graph.GetMenuHBox();
        var panel = menu.GetParent() as Control;
        // The menu's parent panel is moved when it has one other than the graph itself; otherwise
        // the menu box is moved alone.
        var frame = panel is not null && panel != graph ? panel : (Control)menu;
        frame.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        frame.GrowHorizontal = Control.GrowDirection.Begin;
        frame.GrowVertical = Control.GrowDirection.Begin;
        var size = frame.GetCombinedMinimumSize();
        // Keeps the minimap's width plus 24 clear at the right. A 240-wide minimap puts the
        // frame's right edge 264 from the graph's.
        frame.OffsetRight = -(graph.MinimapSize.X + 24);
        frame.OffsetBottom = -Margin;
        // Left and top come from the minimum size, so the frame keeps its own size.
        frame.OffsetLeft = frame.OffsetRight - size.X;
        frame.OffsetTop = frame.OffsetBottom - size.Y;
    }
}
