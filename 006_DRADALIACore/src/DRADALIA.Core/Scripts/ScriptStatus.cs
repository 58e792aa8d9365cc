/*
 * Three script statuses: Showing at zero, then Waiting and Ended.
 */
namespace DRADALIA.Core.Scripts;

public enum ScriptStatus
{
    Showing,
    Waiting,
    Ended,
}
