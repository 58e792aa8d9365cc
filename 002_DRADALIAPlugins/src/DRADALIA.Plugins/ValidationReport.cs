
namespace DRADALIA.Plugins;

/// <summary>
/// Everything a plugin set wrote that wouldn't survive a save, one entry per record. <see cref="Describe"/>
/// groups them by plugin.
/// </summary>
public sealed class ValidationReport(IReadOnlyList<RecordProblem> problems)
{
    public IReadOnlyList<RecordProblem> Problems { get; } = problems;

    public bool IsClean => Problems.Count == 0;

    /// <param name="limit">Cut the report down to this many records, so it stays legible.</param>
    public string Describe(int limit = int.MaxValue)
    {
        if (IsClean)
            return "Every record reads.";

        // The header counts every problem, even when the limit hides some of them.
        List<string> lines = [$"{Problems.Count} {(Problems.Count == 1 ? "record can't" : "records can't")} be read. Fix or remove the plugin:"];
        List<string> sample = [];
        var shown = 0;

        foreach (var group in Problems.GroupBy(p => p.Plugin))
        {
            if (shown >= limit)
                break;

            sample.Add(group.Key + ":");

            foreach (var problem in group)
            {
                // The counter goes up even on the pass that breaks, so shown can end one past
                // limit. The check above then stops the next group.
                if (shown++ >= limit)
                    break;

                sample.Add("  " + problem);
            }
        }

        // Exactly limit records are shown, so this is the number hidden. For example, 12 problems
        // with a limit of 10 gives "… and 2 more".
        if (Problems.Count > limit)
            sample.Add($"  … and {Problems.Count - limit} more.");

        lines.AddRange(sample);
        return string.Join('\n', lines);
    }

    public override string ToString() => Describe(int.MaxValue);
}

/// <summary>One file a plugin took.</summary>
public sealed record AssetFile(RecordId Id, string Extension, string Path, string Plugin);
