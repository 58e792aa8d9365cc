/*
 * Lets scripts hand a ScriptCue to their host through Cue.
 */
namespace DRADALIA.Core.Scripts;

public interface IScriptHost
{
    void Cue(ScriptCue cue);
}
