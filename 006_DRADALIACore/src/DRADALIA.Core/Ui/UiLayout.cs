/*
 * Immutable layout records: a positioned text block with its bounds, and a dialogue box that
 * groups panel, speaker, border and portrait positions, line, choices and highlight.
 */
using System.Collections.Generic;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Ui;

public sealed record TextBlock(string Text, int X, int Y, ScreenRect Bounds);

public sealed record DialogueBoxLayout(
    FeatheredPanel Panel,
    RecordId? Speaker,
    int BorderX,
    int BorderY,
    int PortraitX,
    int PortraitY,
    TextBlock Line,
    IReadOnlyList<TextBlock> Choices,
    int Highlight)
{
    public int Top => Panel.Band.Top;
    public int Bottom => Panel.Band.Bottom;
}
