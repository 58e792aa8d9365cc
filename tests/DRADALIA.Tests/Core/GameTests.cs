using System.Numerics;
using DRADALIA.Core;
using DRADALIA.Plugins;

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
}
