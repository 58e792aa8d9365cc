/*
 * Checks a game's life outside play: a new game built from the small test plugins, a save
 * serialized and parsed back, a save that no longer fits its plugins, a session before its first
 * step, and the clock's wrap and wake-up. GameState.Load is expected to gather what it cannot
 * place into Problems rather than throw. GameSession.Arrival is expected to throw
 * InvalidDataException for a chunk that is not there.
 */
using System.Numerics;
using DRADALIA.Core;
using DRADALIA.Core.Calendar;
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
        // A new game is set down in chunk A01 of mapset 0 at local position (8, 0, 8).
        Assert.Equal((RecordId.Decimal("mapset", 0), "A01", new Vector3(8, 0, 8), true),
            (start.Set.Id, start.Chunk, start.Local, start.SetDown));
    }

    [Fact]
    public void A_saved_game_loads_back_where_and_as_it_was()
    {
        var game = _small.NewGame();
        game.Flags.Set(RecordId.Decimal("flag", 3), true);
        game.Party.Gold = 42;
        game.PlayTime = 3600;
        game.PassTime(100);
        game.Place = new SavePlace(RecordId.Decimal("mapset", 0), "A01", new(3, 1, 5), new(0, 1));

        // Save, Serialize, Parse and Load are chained, so the round trip goes through the text
        // form and not just the record.
        var back = GameState.Load(_small.Plugins, SaveFile.Parse(SaveFile.Serialize(game.Save())));

        Assert.Empty(back.Problems);
        Assert.True(back.Flags.IsSet(RecordId.Decimal("flag", 3)));
        // The clock and play time are compared with the live game's values, so whatever PassTime
        // changed must survive the round trip.
        Assert.Equal((42u, game.Clock.Time, game.PlayTime), (back.Party.Gold, back.Clock.Time, back.PlayTime));
        Assert.Equal(["Alaron"], back.Party.Members.Select(m => m.Name));
        var start = GameStart.For(back);
        // The start now comes from the saved place at (3, 1, 5), and SetDown is false.
        Assert.Equal(("A01", new Vector3(3, 1, 5), false), (start.Chunk, start.Local, start.SetDown));
    }

    [Fact]
    public void A_save_that_does_not_fit_the_plugins_loads_with_its_problems_named()
    {
        var save = _small.NewGame().Save();
        save = save with
        {
            Plugins = [new("aidyn", "2"), new("extra", "1")],
            Flags = [RecordId.Decimal("flag", 3), RecordId.Decimal("flag", 6), RecordId.Decimal("flag", 99)],
            Journal = [RecordId.Decimal("journal", 9)],
            Memories = [new SaveMemory(RecordId.Parse("aidyn:voxel/0x0001/0"), "Forgotten", 1, 1)],
            Weather = save.Weather! with { Kind = "Hail" },
        };
        var game = GameState.Load(_small.Plugins, save);

        foreach (var culprit in new[] { "aidyn 2", "extra", "flag/6", "flag/99", "journal/9", "Forgotten", "Hail" })
            Assert.Single(game.Problems, p => p.Contains(culprit));
        Assert.Equal(7, game.Problems.Count);
        // Flag 3, which the plugins know, is still set despite the other bad entries.
        Assert.True(game.Flags.IsSet(RecordId.Decimal("flag", 3)));
        Assert.False(game.Flags.IsSet(RecordId.Decimal("flag", 6))); // derived, worked out afresh
    }

    [Fact]
    public void A_session_holds_until_its_trek_begins_and_a_start_in_a_missing_chunk_is_refused()
    {
        var session = new GameSession(_small.NewGame());
        // With a step callback that returns default, the session holds and play time stays at 0.
        Assert.Equal(SessionStep.Held, session.Step(() => default));
        Assert.Equal(0u, session.Game.PlayTime);

        // Chunk 9, 9 of mapset 0 is not there, so Arrival throws.
        var nowhere = GameSession.NewGame(_small.Plugins) with { Chunk = new(RecordId.Decimal("mapset", 0), 9, 9) };
        Assert.Throws<InvalidDataException>(() => GameSession.Arrival(_small.Plugins, nowhere));
    }

    [Fact]
    public void The_clock_wraps_at_the_year_and_the_party_wakes_at_six_the_next_day()
    {
        var game = _small.NewGame();
        game.Clock.Time = GameClock.Year - 10;
        game.PassTime(1);
        // The expected value is Year − 10 + DaySpeed wrapped past Year, so one pass adds DaySpeed
        // and the time wraps back to the start of the year.
        Assert.Equal((uint)GameClock.DaySpeed - 10, game.Clock.Time);

        game.WakeNextMorning();
        // Waking from just after the wrap gives the date (0, 0, 1, 6), which reads as Morning.
        Assert.Equal(new CalendarDate(0, 0, 1, 6), game.Clock.Date);
        Assert.Equal(PartOfDay.Morning, game.Clock.Date.PartOfDay);
    }
}
