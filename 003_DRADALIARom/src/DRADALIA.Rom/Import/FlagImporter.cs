/*
 * Three record sets are written: flags, journal entries, and a single state-flags record.
 * BuildFlags walks the game-state funnel in index order. Entries below BitFlagCount must be plain
 * bits with an initial value, and the rest must be Logic, Value or Count derivations that become
 * formulas over other flags. Any entry that breaks these rules throws InvalidDataException and
 * stops the import.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Import;

internal static class FlagImporter
{
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Flags");
        ctx.WriteRecords("flags.json", BuildFlags(ctx.Db, FlagLabels.Read(ctx.Rom, ctx.Db)));
        ctx.WriteRecords("journal.json", BuildJournal(ctx.Db));
        ctx.WriteRecords("stateflags.json", BuildStateFlags());
    }
    
    /// <summary>
    /// Each journal id is the entry's list position, and the same positions are what BuildFlags
    /// links triggers to.
    /// </summary>
    internal static List<JournalRecord> BuildJournal(GameDb db) =>
        db.Journal.Select((e, i) => new JournalRecord(
            RecordId.Decimal("journal", i), DbRecordIds.Flag(e.Flag), e.Text)).ToList();

    internal static StateFlagsRecord BuildStateFlags() => new(
        RecordId.Decimal("stateflags", 0),
        Flags(EngineFlags.MoonPhase), Flags(EngineFlags.TimeOfDay), Flags(EngineFlags.DayOfSeason),
        Flags(EngineFlags.Season), Flags(EngineFlags.DayOfWeek), Flags(EngineFlags.Week),
        Flags(EngineFlags.Rain), Flags(EngineFlags.Terrain),
        DbRecordIds.Flag(3617), DbRecordIds.Flag(3717));

    /// <summary>
    /// Expands a range into consecutive flag ids; for example, First 10 with Bits 3 gives flags 10,
    /// 11 and 12.
    /// </summary>
    static RecordId[] Flags(EngineFlagRange range) =>
        Enumerable.Range((int)range.First, range.Bits).Select(DbRecordIds.Flag).ToArray();
    
    // Every kind — base bits and the derived flags — with a name wherever the game has one.
    internal static List<FlagRecord> BuildFlags(
        GameDb db, IReadOnlyDictionary<ushort, string> labels)
    {
        var funnel = db.GameStateFunnel;
        var items = new List<FlagRecord>(funnel.Flags.Count);
        for (int n = 0; n < funnel.Flags.Count; n++)
        {
            var f = funnel.Flags[n];
            // A label read from the ROM always wins, and flags 0 and 1 get fixed text only when
            // they have none.
            var label = labels.GetValueOrDefault((ushort)n)
                ?? (n == 0 ? "Always clear" : n == 1 ? "Always set" : null);
            // This enforces that all plain bits come before every derived flag.
            if (n < funnel.BitFlagCount)
            {
                if (f.Kind != FlagKind.Bit)
                    throw new InvalidDataException($"Flag {n} is below the derived flags, but it's {f.Kind}.");
                // Any nonzero initial value counts as set.
                items.Add(new FlagRecord(DbRecordIds.Flag(n), label, f.InitialValue != 0));
                continue;
            }

            var kind = f.Kind switch
            {
                FlagKind.Logic => FlagFormulaKind.Logic,
                FlagKind.Value => FlagFormulaKind.Value,
                FlagKind.Count => FlagFormulaKind.Count,
                _ => throw new InvalidDataException($"Derived flag {n} is {f.Kind}."),
            };
            // No initial values on derived flags, and every derivation reads plain state flags.
            var inputs = Enumerable.Range(f.InputStart, f.InputCount)
                .Select(i => funnel.Inputs[i]).ToList();
            // Inputs come from a contiguous slice; for example, InputStart 40 with InputCount 3
            // reads Inputs[40], [41] and [42]. Any 0xFFFF input, more than 16 inputs, an Invalid
            // op or a nonzero initial value is rejected.
            if (f.Op == FlagOp.Invalid || inputs.Contains(0xFFFF) || inputs.Count > 16 || f.InitialValue != 0)
                throw new InvalidDataException($"Derived flag {n} ({f}) can't be written as a formula.");
            // The journal link is n minus 5556: flag 5556 maps to journal 0 and 5560 to journal 4.
            // Flags below 5556 get null, and a result past the journal's end throws.
            items.Add(new FlagRecord(DbRecordIds.Flag(n), label, false,
                new FlagFormula(kind, (FlagOperation)f.Op, f.Operand, [..inputs.Select(n => DbRecordIds.Flag(n))]),
                // List position is the journal record's own id.
                n - 5556 is var i and >= 0 ? i < db.Journal.Count
                    ? RecordId.Decimal("journal", i)
                    : throw new InvalidDataException($"Journal trigger {n} has no journal entry.")
                    : null));
        }
        // One record per funnel flag, in index order.
        return items;
    }
}
