/*
 * Builds the game's table of event-driven triggers and writes it to triggers.json. Import searches
 * the opening map's objects for the one whose dialogue runs the opening script, then passes that
 * object's id to BuildTriggers. BuildTriggers collects the triggers in a fixed order: game start,
 * end of the opening cinematic, one per script ending, then the ends of the two later cinematics.
 * Each trigger's place in that list becomes its id.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Maps;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Import;

internal static class TriggerImporter
{
    internal const int OpeningScript = 866;
    internal const int OpeningMap = 4059;
    /// <summary>
    /// Opening, Roog and Ending are cinematic numbers; RoogFlag is a flag number.
    /// </summary>
    internal const int Opening = 0, Roog = 2, Ending = 3, RoogFlag = 3442;
    const ushort Alaron = 575;

    public static void Import(ImportContext ctx)
    {
        ctx.Report("Triggers");

        // The opening scene is the object in the opening map whose dialogue runs the opening script.
        var opening = Borg9Voxels.Read(ctx.Archive.Read(OpeningMap))
            .First(o => o.Data is DialogueData dialogue && dialogue.Script == OpeningScript).Index;

        // If no object runs the opening script, First throws and nothing is written.
        ctx.WriteRecords("triggers.json", BuildTriggers(ctx.Engine, MapRecord.VoxelId(RecordId.Hex("map", OpeningMap), opening)));
    }

    internal static List<TriggerRecord> BuildTriggers(EngineTables tables, RecordId openingObject)
    {
        RecordId Cinematic(int n) => RecordId.Decimal("cinematic", n);
        var triggers = new List<(string Event, RecordId? On, IReadOnlyList<TriggerCondition>? Conditions, IReadOnlyList<TriggerEffect> Effects)>();

        triggers.Add(("game.started", null, null, [new TriggerEffect.Cinematic(Cinematic(Opening))]));
        triggers.Add(("cinematic.ended", Cinematic(Opening), null, [new TriggerEffect.Script(openingObject)]));

        // Each script with an ending gets one trigger, run when that script's dialogue ends.
        foreach (var (number, ending) in tables.ScriptEndings.OrderBy(e => e.Key))
        {
            // Sorting by script number above keeps these triggers' order, and so their ids, the
            // same on every run.
            var dialogue = RecordId.Hex("dialogue", number);

            // Any ending value not handled here throws and aborts the whole build.
            triggers.Add(ending switch
            {
                ScriptEnding.GameOver => ("script.ended", dialogue, null, [new TriggerEffect.GameOver()]),

                ScriptEnding.RoogCinematic => ("script.ended", dialogue,
                    new TriggerCondition[] { new(DialogueCommand.CheckFlag, null, DbRecordIds.Flag(RoogFlag), null) }, [new TriggerEffect.Cinematic(Cinematic(Roog))]),

                ScriptEnding.EndingCinematic => ("script.ended", dialogue, null, [new TriggerEffect.Cinematic(Cinematic(Ending))]),

                _ => throw new InvalidDataException($"Script {number} has an ending no trigger carries.")
            });
        }

        // After the roog cinematic the true name is asked for; after the ending cinematic the credits roll.
        triggers.Add(("cinematic.ended", Cinematic(Roog), null, [new TriggerEffect.TrueName(DbRecordIds.Required(new ItemId(Alaron)))]));
        triggers.Add(("cinematic.ended", Cinematic(Ending), null, [new TriggerEffect.Credits(true)]));

        // Ids come from list position, so game.started is trigger 0 and the first script ending is
        // trigger 2. Inserting an entry earlier shifts every later id.
        return triggers.Select((t, i) => new TriggerRecord(RecordId.Decimal("trigger", i), t.Event, t.On, t.Conditions, t.Effects)).ToList();
    }
}
