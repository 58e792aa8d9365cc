using System.Collections.Generic;
using System.Linq;

namespace DRADALIA.Rom.Engine;

/// <summary>The spell and item visual tables, taken from the game's own functions that switch on the kind.</summary>
/// <param name="Caster">The visual of each spell kind's caster.</param>
/// <param name="Target">The visual over each spell kind's main target.</param>
/// <param name="TargetAtHead">The spell kinds whose head flag is set.</param>
/// <param name="Aura">The spell kinds' visual over the caster while the spell is being cast.</param>
/// <param name="Potion">Each item kind's visual.</param>
/// <param name="PotionAura">Each item kind's visual over the caster.</param>
/// <param name="Refused">The actor the game shows with "is refused".</param>
/// <param name="Resisted">The actor the game shows with "resisted the magic".</param>
public sealed record SpellVisualTables(
    IReadOnlyDictionary<int, VisualBorg> Caster,
    IReadOnlyDictionary<int, VisualBorg> Target,
    IReadOnlySet<int> TargetAtHead,
    IReadOnlyDictionary<int, VisualBorg> Aura,
    IReadOnlyDictionary<int, VisualBorg> Potion,
    IReadOnlyDictionary<int, VisualBorg> PotionAura,
    int Refused,
    int Resisted)
{
    /// <summary>The number of spell kinds.</summary>
    public const int SpellKinds = 59;
    /// <summary>The number of item kinds.</summary>
    public const int PotionKinds = 17;

    /// <summary>
    /// The exact number of non-default cases each function must yield, checked in Switch.
    /// </summary>
    private const int CasterCount = 26;
    private const int TargetCount = 30;
    private const int AuraCount = 34;
    private const int PotionCount = 12;
    private const int PotionAuraCount = 4;

    // The high half of `addiu $s3, $zero, n`, the instruction that loads the actor.
    private const uint AddiuS3ZeroHigh = 0x2413;

    // The most instructions a case may run before it is taken as not ending.
    private const int MaxBlockLength = 40;
    // `jr $ra`, which ends a case once its delay slot has run.
    private const uint JrRa = 0x03E0_0008;

    /// <summary>Reads each of them.</summary>
    /// <exception cref="System.NotSupportedException">A version with no verified location for one of them.</exception>
    public static SpellVisualTables Read(RomImage rom)
    {
        var caster = Switch(rom, CodeTable.SpellVisualCasterActor, SpellKinds, CasterCount, "caster actor");
        var target = Switch(rom, CodeTable.SpellVisualTargetActor, SpellKinds, TargetCount, "target actor");
        var aura = Switch(rom, CodeTable.SpellVisualAura, SpellKinds, AuraCount, "aura");
        var potion = Switch(rom, CodeTable.SpellVisualPotionActor, PotionKinds, PotionCount, "potion actor");
        var potionAura = Switch(rom, CodeTable.SpellVisualPotionAura, PotionKinds, PotionAuraCount, "potion aura");
        var head = Switch(rom, CodeTable.SpellVisualTargetHead, SpellKinds, null, "head flag", borgIsFlag: true);

        if (head.Values.Any(v => v.Borg is not (0 or 1))) { throw new System.IO.InvalidDataException("The head flag function returns something besides 0 and 1."); }
        var atHead = head.Where(pair => pair.Value.Borg == 1).Select(pair => pair.Key).ToHashSet();
        // A kind at the head must also have a target actor.
        if (atHead.Any(kind => !target.ContainsKey(kind))) { throw new System.IO.InvalidDataException("A kind stands at the head, but has no target actor."); }

        // The refused cast's load comes first and the resisted one two instructions later.
        var scalars = rom.Table(CodeTable.SpellVisualRefusedResisted);
        return new SpellVisualTables(
            Caster: caster,
            Target: target,
            TargetAtHead: atHead,
            Aura: aura,
            Potion: potion,
            PotionAura: potionAura,
            Refused: Immediate(scalars, 0x00, "refused"),
            Resisted: Immediate(scalars, 0x08, "resisted"));
    }

    private static int Immediate(System.ReadOnlySpan<byte> code, int at, string what)
    {
        var instruction = Be.U32(code, at);
        // 0x2413 is opcode 9 (addiu) with rs 0 and rt 19 ($s3).
        if (instruction >> 16 != AddiuS3ZeroHigh) { throw new System.IO.InvalidDataException($"The {what} cast's actor isn't loaded with addiu s3, zero (0x{instruction:X8})."); }
        return (int)(instruction & 0xFFFF);
    }

    private static System.Collections.Generic.Dictionary<int, VisualBorg> Switch(RomImage rom, CodeTable table, int kinds,
        int? entries, string what, bool borgIsFlag = false)
    {
        var code = Locate(rom, table);
        var jumps = Locate(rom, CodeTable.SpellVisualJumpTables);
        var end = code.Offset + code.Length;
        // Reads are limited to the function's own range, so a jump leaving it throws.
        uint Read(int offset)
        {
            if (offset < code.Offset || offset + 4 > end) { throw new System.IO.InvalidDataException($"The {what} function reads 0x{offset:X}, outside its range 0x{code.Offset:X} to 0x{end:X}."); }
            return Be.U32(rom.Slice(offset, 4), 0);
        }

        // Runs a case until it returns, following its jumps, and gives what it leaves in $v0 and $a2.
        VisualBorg Case(int address)
        {
            // Each case starts from all-zero registers. A register the case never sets therefore
            // reads as 0.
            var regs = new uint[32];
            for (var step = 0; step < MaxBlockLength; step++)
            {
                var instruction = Read(address);
                // Opcode 2 is a MIPS j. Its delay slot runs first, and the target keeps the top
                // four bits of the delay slot's address with the low 26 bits shifted left two.
                if (instruction >>> 26 == 0x02)
                {
                    Execute(regs, Read(address + 4));
                    // Turns the delay slot's ROM offset into a RAM address, so offset 0x1000
                    // becomes 0x80000400. Only its top nibble is used.
                    var delaySlot = (uint)(address + 4 - 0x1000 + 0x8000_0400L);
                    address = CodeSegment.RomOffset((delaySlot & 0xF000_0000) | ((instruction & 0x03FF_FFFF) << 2));
                }
                else if (instruction == JrRa)
                {
                    // The delay slot of jr $ra still runs and often sets the result, so it
                    // executes before $v0 (register 2) and $a2 (register 6) are read.
                    Execute(regs, Read(address + 4));
                    return new VisualBorg((int)regs[2], (int)regs[6]);
                }
                else
                {
                    Execute(regs, instruction);
                    address += 4;
                }
            }
            throw new System.IO.InvalidDataException($"A case of the {what} function doesn't end.");
        }

        // An addiu from the kind may come first, so the checks and the jump table count from the kind it subtracts.
        int pc = code.Offset, first = 0;
        var ins = Read(pc);
        // This matches addiu $v1, $a0, imm. An imm of -5 means the table's entry 0 is kind 5. A
        // positive imm would give a negative first kind, which is rejected.
        if (ins >>> 26 == 0x09 && ((ins >> 16) & 0x1F) == 3 && ((ins >> 21) & 0x1F) == 4)
        {
            first = -Imm(ins);
            pc += 4;
            ins = Read(pc);
        }
        if (first < 0) { throw new System.IO.InvalidDataException($"The {what} function's first kind is {first}."); }

        // A bound check: the last kind it still runs, and the default once past it.
        if (ins >>> 26 != 0x0B) { throw new System.IO.InvalidDataException($"The {what} function doesn't start with a bound check (0x{ins:X8})."); }
        var checks = Imm(ins);
        if (checks <= 0 || first + checks > kinds) { throw new System.IO.InvalidDataException($"The {what} function covers kinds {first} to {first + checks - 1}, past the {kinds}."); }

        // Then the branch it takes past all that, into the jump table. The delay slot is where the loading of the target address starts.
        pc += 4;
        ins = Read(pc);
        if (ins >>> 26 != 0x04) { throw new System.IO.InvalidDataException($"The {what} function's bound check isn't followed by a branch (0x{ins:X8})."); }
        // The branch offset counts words from the delay slot, so an imm of 3 at pc lands at pc +
        // 16.
        var @default = pc + 4 + (Imm(ins) << 2);
        pc += 4;

        // The jump table's address is built with a lui/addiu pair, the lui within the next four instructions.
        int build = -1;
        for (int at = pc; at < pc + 16 && build < 0; at += 4) { if (Read(at) >>> 26 == 0x0F) { build = at; } }
        if (build < 0 || Read(build + 4) >>> 26 != 0x09) { throw new System.IO.InvalidDataException($"The {what} function doesn't load its jump table."); }
        // The addiu immediate is sign-extended, so the lui half is one higher. For example, lui
        // 0x8010 plus addiu -0x10 gives 0x800FFFF0.
        var tableAddress = ((Read(build) & 0xFFFF) << 16) + (uint)Imm(Read(build + 4));
        var entry = CodeSegment.RomOffset(tableAddress);
        // The table holds one word per checked kind, and all of them must lie inside the jump
        // tables.
        if (entry < jumps.Offset || entry + checks * 4 > jumps.Offset + jumps.Length) { throw new System.IO.InvalidDataException($"The {what} function's jump table (0x{tableAddress:X8}) isn't in the jump tables' range."); }

        var cases = new System.Collections.Generic.Dictionary<int, VisualBorg>();
        var defaulted = Case(@default);
        for (var k = 0; k < checks; k++)
        {
            var address = CodeSegment.RomOffset(Be.U32(rom.Slice(entry + k * 4, 4), 0));
            // Entries that go to the default are left out, so they don't count toward the expected
            // number of cases.
            if (address == @default) { continue; }
            var value = Case(address);
            // A case returning -1 counts as no visual. For the head flag, -1 is kept so the 0-or-1
            // check in Read rejects it.
            if (value.Borg == -1 && !borgIsFlag) { continue; }
            cases.Add(first + k, value);
        }
        // These expected counts catch a misread function or a wrong location.
        if (entries is { } n && cases.Count != n) { throw new System.IO.InvalidDataException($"The {what} function has {cases.Count} cases, not {n}."); }
        // Kinds not in the table take the default, which must mean "not at the head".
        if (borgIsFlag && defaulted.Borg != 0) { throw new System.IO.InvalidDataException($"The {what} function's default returns {defaulted.Borg}, not 0."); }
        return cases;
    }

    private static RomRange Locate(RomImage rom, CodeTable table)
        => rom.Layout.CodeTables.TryGetValue(table, out var range)
            ? range
            : throw new System.NotSupportedException($"{rom.Version.Name} has no verified location for the {table} table.");

    private static int Rs(uint ins) => (int)((ins >>> 21) & 0x1F);
    private static int Rt(uint ins) => (int)((ins >>> 16) & 0x1F);
    /// <summary>
    /// Sign-extends the 16-bit immediate, so 0xFFFB becomes -5.
    /// </summary>
    private static int Imm(uint ins) => (short)(ins & 0xFFFF);

    // Only what the cases load: this has no pipeline, no branch and no memory access here, and any instruction outside the listed forms raises rather than being skipped.
    private static void Execute(uint[] regs, uint ins)
    {
        // The all-zero word is a nop.
        if (ins == 0) { return; }
        var op = ins >>> 26;
        var rs = Rs(ins);
        var rt = Rt(ins);
        switch (op)
        {
            case 0x09: Set(regs, rt, regs[rs] + (uint)Imm(ins)); break;
            // ori zero-extends its immediate, while addiu sign-extends it.
            case 0x0D: Set(regs, rt, regs[rs] | (ins & 0xFFFF)); break;
            case 0x0F: Set(regs, rt, (ins & 0xFFFF) << 16); break;
            // An R-type addu, whose destination is rd in bits 11 to 15.
            case 0x00 when (ins & 0x3F) is 0x21: Set(regs, (int)((ins >> 11) & 0x1F), regs[rs] + regs[rt]); break;
            case 0x2B: break; // A store, which changes no register.
            default: throw new System.IO.InvalidDataException($"A spell visual case has the instruction 0x{ins:X8}.");
        }
    }

    private static void Set(uint[] regs, int register, uint value)
    {
        // Writes to $zero are dropped so it stays 0.
        if (register != 0) { regs[register] = value; }
    }
}
