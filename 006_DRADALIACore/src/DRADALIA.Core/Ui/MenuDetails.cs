using System.Collections.Generic;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Ui;

/// <summary>A detail page for a menu: its icon and title, its lines, and the footer along the bottom</summary>
public sealed record MenuDetails(RecordId? Icon, string? Title, IReadOnlyList<DetailLine> Lines,
    IReadOnlyList<DetailLine> Footer, int? FooterTop = null, int? FooterBottom = null);
