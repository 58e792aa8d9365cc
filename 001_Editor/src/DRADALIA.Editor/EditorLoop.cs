using Godot;

namespace DRADALIA.Editor;

/// <summary>The editor's start: project.godot names this main loop, which puts the editor's root in the window, filling it.</summary>
[GlobalClass]
public partial class EditorLoop : SceneTree
{
    public override void _Initialize()
    {
        var editor = new Editor();
        editor.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        Root.AddChild(editor);
    }
}
