/*
 * Every archive listing of dialogue type is parsed as a Borg13 script and turned into a
 * DialogueRecord, and the whole list is written to dialogue.json. Each script's nodes are rebuilt
 * with filtered, translated ops, cleaned text, their links, and a counter range only where a Case
 * node links to them. BuildOp translates each op, swapping actor, item, flag and line operands for
 * record ids where it can and keeping raw values otherwise. The archive entry index names each
 * record and keys the engine tables for battle flags and campfire scenes.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Dialogue;
using DRADALIA.Rom.Quests;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

/// <summary>
/// Dialogue scripts — whole-game, not just quest-reachable ones.
/// </summary>
internal static class DialogueImporter
{
    /// <summary>
    /// Ops with these opcodes are removed from every node before BuildOp runs, so they never reach
    /// the output.
    /// </summary>
    static readonly HashSet<Borg13Opcode> UnusedOps =
    [
        Borg13Opcode.Unknown1,
        Borg13Opcode.Unknown2,
        Borg13Opcode.Backdrop,
        Borg13Opcode.Unknown55,
        Borg13Opcode.Unknown59,
    ];

    public static void Import(ImportContext ctx)
    {
        ctx.Report("Scripts");
        ctx.WriteRecords("dialogue.json", BuildDialogues(ctx.Archive, ctx.Engine));
    }

    internal static List<DialogueRecord> BuildDialogues(BorgArchive archive, EngineTables tables)
    {
        var items = new List<DialogueRecord>();
        // The entry index is used to read the script, to form the record id, and to look up the
        // engine tables.
        foreach (var entry in archive.Listings.Where(l => l.Type == BorgType.Dialogue))
        {
            var script = Borg13Script.Parse(archive.Read(entry.Index));
            // Cutscene and Backdrop scripts both get a done flag, but only Backdrop also gets a
            // backdrop value; other modes get neither.
            bool runOnce = script.StartMode is DialogueMode.Cutscene or DialogueMode.Backdrop;
            bool execution = script.StartMode is DialogueMode.Backdrop;

            // A cased node's links aren't goto targets — the game picks among them.
            var cased = script.Nodes
                .Where(n => n.Kind == DialogueNodeKind.Case)
                .SelectMany(n => n.Links)
                .ToHashSet();

            var nodes = script.Nodes.Select(node =>
            {
                // Filtering happens before translation, and a node whose ops are all filtered out
                // gets null ops rather than an empty list.
                var ops = NullIfEmpty(node.Ops
                    .Where(op => !UnusedOps.Contains(op.Opcode))
                    .Select(BuildOp)
                    .ToList());
                // The Min/Max range is kept only for nodes reached from a Case node; a Max of
                // exactly 65000 is written as null, while any other Max, such as 64999, is kept.
                var links = NullIfEmpty(node.Links);
                // Only cased nodes' counters mean anything (see cased above).
                DialogueRange? range = cased.Contains(node.Index)
                    ? new DialogueRange(node.Min, node.Max is 65000 ? null : node.Max)
                    : null;
                return new DialogueNode(node.Index, node.Kind,
                    DialogueText.Clean(node.Text), ops, links, range);
            }).ToList();

            // Actors that DbRecordIds.For cannot map are dropped by OfType, and the battle flag is
            // set only when the engine table has an entry for this index.
            items.Add(new DialogueRecord(RecordId.Hex("dialogue", entry.Index), script.Id,
                script.StartMode, nodes,
                NullIfEmpty(script.Actors.Select(DbRecordIds.For).OfType<RecordId>().ToList()),
                runOnce ? DbRecordIds.Flag(script.DoneFlag) : null,
                execution ? (int)script.Backdrop : null,
                tables.ScriptBattleFlags.TryGetValue(entry.Index, out var flag) ? DbRecordIds.Flag(flag) : null,
                tables.CampfireScenes.Contains(entry.Index), script.BlankNodes));
        }
        return items;
    }

    /// <summary>
    /// A non-empty list is returned as the same instance, not a copy.
    /// </summary>
    static IReadOnlyList<T>? NullIfEmpty<T>(IReadOnlyList<T> list) => list.Count == 0 ? null : list;

    static DialogueOp BuildOp(Borg13Op op)
    {
        switch (op.Opcode)
        {
            case Borg13Opcode.SetSpeaker:
            case Borg13Opcode.CameraCutToActor:
            case Borg13Opcode.CameraOnActor:
            case Borg13Opcode.CameraAngleToActor:
            case Borg13Opcode.CameraPanToActor:
            case Borg13Opcode.CameraSineToActor:
            case Borg13Opcode.AddEnemy:
            case Borg13Opcode.CheckMember:
            case Borg13Opcode.CheckItem:
            case Borg13Opcode.AddItem:
            case Borg13Opcode.TakeItem:
            case Borg13Opcode.AddMember:
            case Borg13Opcode.RemoveMember:
            case Borg13Opcode.ShowItem:
                // Every opcode in this group reads its operand as an ItemId; if no record id
                // results, the raw number is kept as Value instead of Target.
                var actor = DbRecordIds.For(new ItemId(op.Value));
                return actor is { } id
                    ? new DialogueOp((DialogueCommand)op.Opcode, Target: id)
                    : new DialogueOp((DialogueCommand)op.Opcode, Value: op.Value);
            case Borg13Opcode.CheckFlag:
            case Borg13Opcode.SetFlag:
            case Borg13Opcode.ClearFlag:
                return new DialogueOp((DialogueCommand)op.Opcode, Target: DbRecordIds.Flag(op.Value));
            case Borg13Opcode.RandomLine:
                // The operand is formatted with the same hex dialogue id scheme as each record's
                // own id, so it refers to another script by archive index.
                return new DialogueOp((DialogueCommand)op.Opcode, Target: RecordId.Hex("dialogue", op.Value));
            case Borg13Opcode.CameraTrackOn:
            case Borg13Opcode.CheckPartySize:
            case Borg13Opcode.CheckGold:
            case Borg13Opcode.EndDialogue:
            case Borg13Opcode.FadeOut:
            case Borg13Opcode.Shop:
            case Borg13Opcode.Battle:
            case Borg13Opcode.Train:
            case Borg13Opcode.Unimplemented:
            case Borg13Opcode.HideItem:
            case Borg13Opcode.Unknown53:
            case Borg13Opcode.CampHeal:
            case Borg13Opcode.WaitForCamera:
            case Borg13Opcode.ResetVisited:
                // These opcodes keep only their command; the operand is discarded.
                return new DialogueOp((DialogueCommand)op.Opcode);
            default:
                // The cast keeps the opcode's numeric value, and the raw operand goes through
                // untouched.
                return new DialogueOp((DialogueCommand)op.Opcode, Value: op.Value);
        }
    }
}
