/*
 * Parses a big-endian Borg13 dialogue script blob into an immutable record and renders it as
 * readable text. Parse checks the header offsets against fixed 56-byte nodes and 8-byte actors. It
 * then reads the nodes and actors in order through one reader that ReadNode advances by ref, while
 * node text is read from a separate slice of the string area. Only the last node may be blank; it
 * is dropped and counted in BlankNodes. Format walks the kept nodes, naming actors through a
 * caller-supplied lookup and labelling If and Case branches.
 */
using System.Globalization;
using System.IO;
using System.Text;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Dialogue;

/// <summary>
/// When built by Parse, Nodes keeps the non-blank nodes in index order, so a node's Index equals
/// its position in Nodes, and BlankNodes is 0 or 1.
/// </summary>
public sealed record Borg13Script(ushort Id, ushort DoneFlag, DialogueMode StartMode,
    byte Backdrop, IReadOnlyList<ItemId> Actors, IReadOnlyList<Borg13Node> Nodes,
    int BlankNodes = 0)
{
    // 0x00 u32 node start, 0x04 u32 actors, 0x08 u32 strings, 0x0C u16 id, 0x0E u16 flag,
    // 0x10 u16 strings size, 0x12 u8 nodes, 0x13 u8 actors, 0x14 u8 start mode, 0x15 backdrop,
    // 0x16 u16 pad.
    private const int HeaderSize = 0x18;
    // 0x00 u32 pointer, filled in at load; 0x04 u16 id, 0x06 u16 pad.
    private const int ActorSize = 8;
    /// <summary>
    /// Marks an empty link slot, and also the self index of a blank node.
    /// </summary>
    private const byte NoLink = 0xFF;

    public static Borg13Script Parse(byte[] data)
    {
        var r = new RecordReader(data);
        uint nodeStart = r.U32Be(), actorStart = r.U32Be(), textStart = r.U32Be();
        ushort id = r.U16Be(), doneFlag = r.U16Be(), textSize = r.U16Be();
        byte nodes = r.U8(), actors = r.U8(), startMode = r.U8(), backdrop = r.U8();
        if (r.U16Be() != 0) throw new InvalidDataException("Borg13 header padding isn't zero.");
        // The parts must sit back to back with the text padded to 8 bytes; for example 2 nodes, 1
        // actor and 10 text bytes need offsets 0x18, 0x88 and 0x90, and a length of 0x9A rounded
        // up to 0xA0.
        if (nodeStart != HeaderSize || actorStart != nodeStart + nodes * 56
            || textStart != actorStart + actors * ActorSize
            || (textStart + textSize + 7 & ~7u) != data.Length)
            throw new InvalidDataException(
                $"Borg13 parts at 0x{nodeStart:X}/0x{actorStart:X}/0x{textStart:X} (+0x{textSize:X}) don't follow "
                + $"its {nodes} nodes and {actors} actors in 0x{data.Length:X} bytes.");
        if (nodes == 0) throw new InvalidDataException("Borg13 has no nodes.");
        if (startMode > 4) throw new InvalidDataException($"Unknown Borg13 start mode {startMode}.");

        Span<byte> strings = data.AsSpan((int)textStart, textSize);
        var list = new List<Borg13Node>(nodes);
        for (int i = 0; i < nodes; i++)
        {
            // Each call consumes all 56 bytes of a node, so once the loop ends the reader is at
            // the actor table.
            var node = ReadNode(ref r, i, nodes, strings);
            if (node is not null) list.Add(node);
            else if (i != nodes - 1) throw new InvalidDataException($"Borg13 node {i} is blank but isn't the last.");
        }
        // ReadNode only checks links against the stored node count, so this catches links to a
        // dropped last node; with 3 nodes and a blank last one, a link to 2 fails here.
        if (list.SelectMany(n => n.Links).Any(l => l >= list.Count))
            throw new InvalidDataException("A Borg13 node links to the blank last node.");

        var actorIds = new ItemId[actors];
        for (int i = 0; i < actorIds.Length; i++)
        {
            // The pointer is only filled in at load, so the stored value must be zero.
            if (r.U32Be() != 0) throw new InvalidDataException($"Borg13 actor {i} has a stored pointer.");
            actorIds[i] = new ItemId(r.U16Be());
            if (r.U16Be() != 0) throw new InvalidDataException($"Borg13 actor {i} padding isn't zero.");
        }
        // The stored count minus the kept nodes is the number of blank nodes dropped.
        return new Borg13Script(id, doneFlag, (DialogueMode)startMode, backdrop, actorIds, list, nodes - list.Count);
    }

    private static Borg13Node? ReadNode(ref RecordReader r, int index, int nodeCount, ReadOnlySpan<byte> text)
    {
        var ops = new List<Borg13Op>(4);
        for (int i = 0; i < 4; i++)
        {
            ushort value = r.U16Be();
            byte opcode = r.U8();
            // Each op slot is 8 bytes: value, opcode, then one byte and four bytes of padding.
            if (r.U8() != 0 || r.U32Be() != 0)
                throw new InvalidDataException($"Borg13 node {index} op {i} has nonzero padding.");
            if (opcode == 0) continue;                       // unused slots are filled from the start
            if (opcode > 60) throw new InvalidDataException($"Borg13 node {index} has unknown opcode {opcode}.");
            // Ops must be packed from the first slot; opcodes 5, 0, 7 fail at slot 2 because only
            // one op was kept before it.
            if (ops.Count < i) throw new InvalidDataException($"Borg13 node {index} has an op after an empty slot.");
            ops.Add(new Borg13Op((Borg13Opcode)opcode, value));
        }

        short responseText = r.S16Be();
        ushort responseLength = r.U16Be(), min = r.U16Be(), max = r.U16Be();
        var links = new List<int>(8);
        bool endOfLinks = false;
        for (int i = 0; i < 8; i++)
        {
            byte link = r.U8();
            // A link after the first 0xFF slot is rejected, so links are always a packed prefix.
            if (link == NoLink) { endOfLinks = true; continue; }
            if (endOfLinks) throw new InvalidDataException($"Borg13 node {index} has a link after an empty slot.");
            if (link >= nodeCount) throw new InvalidDataException($"Borg13 node {index} links to node {link} of {nodeCount}.");
            links.Add(link);
        }
        byte self = r.U8(), kind = r.U8();
        if (r.U16Be() != 0 || r.U32Be() != 0)
            throw new InvalidDataException($"Borg13 node {index} has nonzero padding.");

        // A blank node has every field zero or empty apart from its 0xFF self index; its text
        // offset is not checked.
        if (self == NoLink && kind == 0 && ops.Count == 0 && responseLength == 0 && links.Count == 0
            && min == 0 && max == 0) return null;
        if (self != index) throw new InvalidDataException($"Borg13 node {index} doesn't store its own index.");

        // The string must end exactly at the stored length; for text "Hi\0", offset 0 and length 2
        // pass because byte 2 is NUL and bytes 0 to 1 are not. A zero length still needs a NUL at
        // the offset.
        if (responseText < 0 || responseText + responseLength >= text.Length
            || text[responseText + responseLength] != 0 || text[responseText..(responseText + responseLength)].Contains((byte)0))
            throw new InvalidDataException($"Borg13 node {index} text at 0x{responseText:X} (+{responseLength}) isn't a NUL-terminated string.");
        return new Borg13Node(index, kind, ops, Encoding.ASCII.GetString(text.Slice(responseText, responseLength)), min, max, links);
    }
}

public static class Borg13Text
{
    /// <summary>
    /// Writes a header line, an optional actors line, then one block per node, each block preceded
    /// by a blank line.
    /// </summary>
    public static string Format(Borg13Script script, int borgIndex, Func<ItemId, string?> entityName)
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"Borg13 {borgIndex}: {script.StartMode}, id {script.Id}, done flag {script.DoneFlag}");
        // The backdrop number is shown only for Backdrop mode.
        if (script.StartMode == DialogueMode.Backdrop) text.Append(CultureInfo.InvariantCulture, $", backdrop {script.Backdrop}");
        text.AppendLine();
        if (script.Actors.Count > 0)
            text.AppendLine("Actors: " + string.Join(", ", script.Actors.Select(Actor)));
        foreach (Borg13Node node in script.Nodes)
        {
            text.AppendLine();
            text.Append(CultureInfo.InvariantCulture, $"[{node.Index}] {node.Kind}");
            // Ops follow the kind on the same line, separated by two spaces.
            foreach (Borg13Op op in node.Ops) text.Append("  ").Append(Op(op));
            text.AppendLine();
            if (node.Text.Length > 0) text.AppendLine("    \"" + node.Text + "\"");
            if (node.Links.Count > 0) text.AppendLine("    -> " + Links(script, node));
        }
        return text.ToString();

        string Actor(ItemId id)
        {
            // An unknown actor falls back to its bare id.
            string? name = entityName(id);
            return name is null ? id.ToString() : $"{name} ({id})";
        }

        // Actor opcodes get a name lookup; item opcodes print the raw item id without one.
        string Op(Borg13Op op) => op.Opcode switch
        {
            Borg13Opcode.SetSpeaker or Borg13Opcode.CameraCutToActor or Borg13Opcode.CameraOnActor
                or Borg13Opcode.CameraAngleToActor or Borg13Opcode.CameraPanToActor
                or Borg13Opcode.CameraSineToActor or Borg13Opcode.AddEnemy
                or Borg13Opcode.CheckMember or Borg13Opcode.AddMember or Borg13Opcode.RemoveMember
                => op.Opcode + "(" + Actor(new ItemId(op.Value)) + ")",
            Borg13Opcode.CheckItem or Borg13Opcode.AddItem or Borg13Opcode.TakeItem or Borg13Opcode.ShowItem
                => op.Opcode + "(" + new ItemId(op.Value) + ")",
            _ => op.ToString()
        };
    }

    /// <summary>The switch case, or for a random branch the case range the runtime follows.</summary>
    private static string Links(Borg13Script script, Borg13Node node) => node.Kind switch
    {
        DialogueNodeKind.If => $"{node.Links[0]} if 1, else {node.Links[1]}",
        DialogueNodeKind.Case => string.Join(", ", node.Links.Select(l => $"{l} [{Range(script.Nodes[l])}]")),
        _ => string.Join(", ", node.Links)
    };

    /// <summary>
    /// 65000 is shown as open-ended, so Min 10 and Max 65000 print "10+", Min 3 and Max 3 print
    /// "3", and Min 1 and Max 4 print "1-4".
    /// </summary>
    private static string Range(Borg13Node node) =>
        node.Max == 65000 ? $"{node.Min}+" : node.Min == node.Max ? $"{node.Min}" : $"{node.Min}-{node.Max}";
}
