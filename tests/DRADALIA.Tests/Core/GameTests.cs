using System.Numerics;
using DRADALIA.Core;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Tests.Core;

public sealed class GameTests : IDisposable
{
    private readonly SmallGame _small = new();
    public void Dispose() => _small.Dispose();

    [Fact]
    public void A_new_game_takes_its_leader_gold_and_start_from_the_plugins()
    {
        var game = _small.NewGame();
        Assert.Equal(["Alaron"], game.Party.Members.Select(m => m.Name));
        Assert.Equal(100u, game.Party.Gold);
        Assert.True(game.StartsAsNewGame);

        var start = GameStart.For(game);
        Assert.Equal((RecordId.Decimal("mapset", 0), "A01", new Vector3(8, 0, 8), true),
            (start.Set.Id, start.Chunk, start.Local, start.SetDown));
    }

    [Fact]
    public void A_saved_game_loads_back_where_and_as_it_was()
    {
        var game = _small.NewGame();
        game.Flags.Set(RecordId.Decimal("flag", 3), true);
        game.Party.Gold = 42;
        game.PassTime(100);
        game.Place = new SavePlace(RecordId.Decimal("mapset", 0), "A01", new(3, 1, 5), new(0, 1));

        var back = GameState.Load(_small.Plugins, SaveFile.Parse(SaveFile.Serialize(game.Save())));

        Assert.Empty(back.Problems);
        Assert.True(back.Flags.IsSet(RecordId.Decimal("flag", 3)));
        Assert.Equal((42u, game.Clock.Time, game.PlayTime), (back.Party.Gold, back.Clock.Time, back.PlayTime));
        Assert.Equal(["Alaron"], back.Party.Members.Select(m => m.Name));
        var start = GameStart.For(back);
        Assert.Equal(("A01", new Vector3(3, 1, 5), false), (start.Chunk, start.Local, start.SetDown));
    }
}
