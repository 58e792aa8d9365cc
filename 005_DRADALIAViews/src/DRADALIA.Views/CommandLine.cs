using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace DRADALIA.Views;

// The screenshot mode's argument handling and its termination paths.
public static class CommandLine
{
    // Reads `--name value` pairs. A flag without a value after it is dropped.
    public static Dictionary<string, string> Parse(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
            if (args[i].StartsWith("--", StringComparison.Ordinal))
                options[args[i][2..]] = args[i + 1];
        return options;
    }

    public static float[] Floats(string text) => text.Split(',')
        .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

    // Quits with code 2 if the screenshot hasn't been taken in time.
    public static void Watchdog(SceneTree tree, double seconds) =>
        tree.CreateTimer(seconds).Timeout += () =>
        {
            GD.PrintErr("Timed out before the screenshot.");
            tree.Quit(2);
        };

    // Lets the moved body draw before reading the frame back.
    public static async Task Frames(GodotObject waiter, int count)
    {
        for (var i = 0; i < count; i++)
            await waiter.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
    }

    public static Error Save(Image image, string path)
    {
        var status = image.SavePng(path);
        GD.Print(status == Error.Ok ? $"Saved {path}" : $"Couldn't save {path}: {status}");
        return status;
    }
}
