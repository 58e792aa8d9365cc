using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// One line of the credits.
/// </summary>
public readonly record struct CreditsLine(string Text, int Y, Rgba Color);
