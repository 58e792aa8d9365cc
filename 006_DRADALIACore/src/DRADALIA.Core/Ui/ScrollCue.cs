namespace DRADALIA.Core.Ui;

/// <summary>
///     Play the scroll transition <see cref="Request"/>. <see cref="Join"/> is the frame at which the
///     new play picks up the one already running.
/// </summary>
public readonly record struct ScrollCue(int Request, int Join = 0);
