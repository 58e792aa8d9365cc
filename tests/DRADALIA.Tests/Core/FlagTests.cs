using DRADALIA.Core;
using DRADALIA.Plugins;

namespace DRADALIA.Tests.Core;

public sealed class FlagTests : IDisposable
{
    private readonly SmallGame _small = new();
    public void Dispose() => _small.Dispose();

    private static RecordId Flag(int n) => RecordId.Decimal("flag", n);

    [Fact]
    public void Derived_flags_follow_their_inputs_and_a_journal_flag_adds_its_entry()
    {
        var flags = _small.NewGame().Flags;
        Assert.Equal((false, true, false), (flags.IsSet(Flag(6)), flags.IsSet(Flag(7)), flags.IsSet(Flag(8))));

        flags.Set(Flag(4), true);
        Assert.Equal((false, false, false), (flags.IsSet(Flag(6)), flags.IsSet(Flag(7)), flags.IsSet(Flag(8))));
        Assert.Equal([RecordId.Decimal("journal", 0)], flags.JournalOrder);
        Assert.True(flags.IsSet(Flag(2))); // a new journal entry

        flags.Set(Flag(5), true);
        flags.Set(Flag(6), false); // derived: not written
        Assert.Equal((true, true), (flags.IsSet(Flag(6)), flags.IsSet(Flag(8))));
    }
}
