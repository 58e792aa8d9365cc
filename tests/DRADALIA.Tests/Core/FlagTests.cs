/*
 * Checks the flag network twice over: first the flags of a new game, then a FlagNetwork built
 * straight from records. Through F, flags 0 to 3 are plain and each later one gets a formula over
 * flags 2 and 3. Tests set inputs with Set and read derived flags with IsSet, so each expected row
 * is a truth table over the two inputs. The constructor's refusals are tested last.
 */
using DRADALIA.Core.Flags;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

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
        // Setting flag 4 also lists journal entry 0 and sets flag 2, so one Set changes more than
        // the flag it names.
        Assert.Equal([RecordId.Decimal("journal", 0)], flags.JournalOrder);
        Assert.True(flags.IsSet(Flag(2))); // a new journal entry

        flags.Set(Flag(5), true);
        flags.Set(Flag(6), false); // derived: not written
        // Flag 6 reads true despite the attempt to clear it, because its value follows flags 4 and
        // 5.
        Assert.Equal((true, true), (flags.IsSet(Flag(6)), flags.IsSet(Flag(8))));
    }

    private static FlagRecord F(int n, FlagFormulaKind kind = default, FlagOperation op = default, int operand = 0) =>
        new(Flag(n), Formula: n < 4 ? null : new FlagFormula(kind, op, operand, [Flag(2), Flag(3)]));

    [Fact]
    public void Each_formula_reads_its_two_inputs_by_its_kind()
    {
        FlagRecord[] flags =
        [
            F(0), F(1), F(2), F(3),
            F(4, FlagFormulaKind.Logic, FlagOperation.Or), F(5, FlagFormulaKind.Logic, FlagOperation.Xor),
            F(6, FlagFormulaKind.Logic, FlagOperation.Mask, 2), F(7, FlagFormulaKind.Value, FlagOperation.Equal, 3),
            F(8, FlagFormulaKind.Count, FlagOperation.Less, 1), F(9, FlagFormulaKind.Count, FlagOperation.NotEqual, 2),
            new(Flag(10)),
        ];
        // Flag 10 has no formula and is the flag passed as the constructor's second argument.
        var network = new FlagNetwork(flags, Flag(10));
        // Reads flags 4 to 9 in order, which are the six flags that have formulas.
        bool[] Read() => [.. Enumerable.Range(4, 6).Select(n => network.IsSet(Flag(n)))];

        // With both inputs clear, the count is 0, so both Count flags read true: 0 is less than 1
        // and not equal to 2.
        Assert.Equal([false, false, false, false, true, true], Read());
        network.Set(Flag(3), true); // the second input: bit 1
        // With only flag 3 set, the value is 2 and the count is 1. So Or and Xor are true, Mask 2
        // is true, Equal 3 is false, Less 1 is false and NotEqual 2 is true.
        Assert.Equal([true, true, true, false, false, true], Read());
        network.Set(Flag(2), true);
        // With both flags set, the value is 3 and the count is 2. So Xor, Mask 2, Less 1 and
        // NotEqual 2 read false, while Equal 3 reads true.
        Assert.Equal([true, false, false, true, false, false], Read());
    }

    [Fact]
    public void A_network_refuses_a_gap_in_the_base_flags_and_a_derived_journal_flag()
    {
        // Flags 0 and 2 with no flag 1 between them are refused.
        Assert.Throws<InvalidDataException>(() => new FlagNetwork([F(0), F(2)], Flag(0)));
        // The flag passed second here has a formula, which the constructor refuses.
        Assert.Throws<InvalidDataException>(() => new FlagNetwork([F(0), F(1), F(2), F(3), F(4, FlagFormulaKind.Logic, FlagOperation.Or)], Flag(4)));
    }
}
