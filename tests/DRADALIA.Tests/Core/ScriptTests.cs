/*
 * Runs one hand-built branching dialogue record through the script runner three times on the same
 * game, changing its gold and a flag between runs. It checks which line each branch reaches, that
 * a link to a missing node ends the run with a fault, and that only an ending without a fault sets
 * the done flag.
 */
using DRADALIA.Core;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Tests.Core;

public sealed class ScriptTests : IDisposable
{
    private readonly SmallGame _small = new();
    public void Dispose() => _small.Dispose();

    /// <summary>
    /// Builds the id of a numbered flag; SmallGame's plugin declares flags 0 to 8.
    /// </summary>
    private static RecordId Flag(int n) => RecordId.Decimal("flag", n);

    /// <summary>If flag 3: a line. Else a case on the gold: under 100 asks for more than is held, else a line that links nowhere.</summary>
    private static readonly DialogueRecord Branching = new(RecordId.Hex("dialogue", 0x501), 1, DialogueMode.Conversation,
    [
        new(0, DialogueNodeKind.If, Ops: [new(DialogueCommand.CheckFlag, Target: Flag(3))], Links: [1, 2]),
        new(1, DialogueNodeKind.Line, "Flag set."),
        new(2, DialogueNodeKind.Case, Ops: [new(DialogueCommand.CheckGold)], Links: [3, 4]),
        new(3, DialogueNodeKind.Line, "Poor.", Ops: [new(DialogueCommand.TakeGold, 500)], Selects: new(0, 99)),
        new(4, DialogueNodeKind.Line, "Rich.", Links: [9], Selects: new(100, null)),
    ], DoneFlag: Flag(5));

    /// <summary>
    /// Each call starts a fresh runner on the same game, so gold and flags changed earlier carry
    /// into the next run.
    /// </summary>
    private static ScriptRunner Run(GameState game)
    {
        var runner = game.RunScript(Branching, new TrekHost());
        runner.Start();
        return runner;
    }

    [Fact]
    public void A_script_branches_on_its_conditions_and_a_link_to_a_missing_node_ends_it_with_a_fault()
    {
        var game = _small.NewGame();
        var rich = Run(game); // 100 gold
        Assert.Equal("Rich.", rich.Page!.Line.Text);
        rich.Continue();
        Assert.Contains("node 9", rich.Ending!.Fault);
        // A run that ends with a fault leaves the done flag unset.
        Assert.False(game.Flags.IsSet(Flag(5)));

        game.Party.Gold = 50;
        var poor = Run(game); // the 500 asked can't be taken: it ends there, done
        Assert.Equal((ScriptStatus.Ended, null, 50u), (poor.Status, poor.Ending!.Fault, game.Party.Gold));
        Assert.True(game.Flags.IsSet(Flag(5)));

        game.Flags.Set(Flag(3), true);
        Assert.Equal("Flag set.", Run(game).Page!.Line.Text);
    }
}
