using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scripts;

/// <summary>A resolved mode-1 dialogue the host runs as a cut scene.</summary>
public readonly record struct CutSceneLaunch(DialogueRecord Script, ScriptStart Start, ChunkRef Stage)
{
    /// <summary>The launch point for a dialogue object, or <c>null</c> when its script is not
    /// a mode-1 dialogue or it names no stage chunk.</summary>
    public static CutSceneLaunch? Of(PluginSet plugins, DialogueObject dialogue, RecordId? voxel) =>
        plugins.TryGet<DialogueRecord>(dialogue.Script) is { Mode: DialogueMode.Cutscene } script
            ? Of(script, dialogue, voxel) : null;

    /// <summary>The cut-scene launch point of an already-resolved script record.</summary>
    public static CutSceneLaunch? Of(DialogueRecord script, DialogueObject dialogue, RecordId? voxel) =>
        dialogue.Stage is { } stage
            ? new CutSceneLaunch(script, new ScriptStart(dialogue.RefPointBase, voxel), stage)
            : null;
}
