/*
 * Runs the delegate given at construction once per frame with that frame's delta; built without
 * one, it does nothing.
 */
using Godot;
using System;

namespace DRADALIA.Views;

// Calls back from _Process.
public partial class FrameCallback : Node
{
    private readonly Action<double>? _update;

    public FrameCallback() { }
    public FrameCallback(Action<double> update) => _update = update;

    public override void _Process(double delta) => _update?.Invoke(delta);
}
