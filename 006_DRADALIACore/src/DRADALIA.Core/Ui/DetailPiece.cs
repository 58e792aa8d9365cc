using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// One piece of a <see cref="DetailLine"/>: <see cref="DetailText"/> prints a
/// string, <see cref="DetailImage"/> draws artwork.
/// </summary>
public abstract record DetailPiece;

/// <param name="Color">The colour the whole string is printed in.</param>
public sealed record DetailText(string Text, Rgba Color) : DetailPiece;

/// <summary>
/// Artwork shown in a <see cref="DetailLine"/>, optionally at a given size.
/// </summary>
public sealed record DetailImage(RecordId Image, int? Size = null) : DetailPiece;

/// <summary>
/// One row of a detail view: the pieces on its left and on its right.
/// </summary>
public sealed record DetailLine(
    IReadOnlyList<DetailPiece> Left,
    IReadOnlyList<DetailPiece> Right,
    bool Indent = false,
    bool Wrap = false);
