namespace DRADALIA.Editor;

using Godot;

/// <summary>
/// Awaits a task that its caller started without awaiting, as signal handlers
/// do, and reports a failure to the editor's console, because without the
/// await nothing else sees the exception.
/// </summary>
public static class BackgroundTask
{
    public static async Task Report(Task task, Action<Exception>? failed = null)
    {
        try
        {
            await task;
        }
        catch (Exception thrown)
        {
            GD.PrintErr(thrown.ToString());
            // The callback runs only after the error is printed, so a throwing callback still
            // leaves the report on the console.
            failed?.Invoke(thrown);
        }
    }
}
