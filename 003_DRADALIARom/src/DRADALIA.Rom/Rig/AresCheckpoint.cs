/*
 * Reads game state out of an ares save state or a raw 8 MiB RDRAM dump. Read scans the state for
 * the flag table's header and works out from it where RDRAM starts. All later reads go through
 * ReadByte and ReadWord, which turn a KSEG0 address into an offset in the state. WhichBuild then
 * picks the first known build whose party pointer leads to a plausible party record, and the
 * public properties read through that build's addresses. Derived values are cached in nullable
 * fields on first access, and FromRdram rewrites a raw dump into the state layout so that both
 * paths go through Read.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// Reads game state from an ares save state or from a raw RDRAM dump. RAM is located inside the state by finding the flag table's header. After that, the party,
/// inventory, place, weather and flags are read through the pointers of whichever known build the state comes from.
/// </summary>
public sealed class AresCheckpoint
{
   /// <summary>
   /// Physical masks addresses to this 8 MiB window, and FromRdram accepts only dumps of exactly
   /// this size.
   /// </summary>
   const int RdramSize = 8 * 1024 * 1024;
   const int FlagCount = 5627;
   const int BitFlagCount = 5001;
   const int HeaderSize = 32;
   /// <summary>
   /// Entry i's value byte lies at funnel + 32 + 8·i + 6, so flag 2 is read at funnel + 54.
   /// </summary>
   const int EntrySize = 8;
   const int ValueOffset = 6;
   const int ChartEntries = 19;
   const uint ChartEntrySize = 12;
   const uint InventorySlots = 252;
   const uint InventoryEntrySize = 24;
   const uint GearSlots = 12;

   readonly byte[] _state;
   readonly int _base; // Where RDRAM starts in the state
   readonly uint _funnel; // The flag table's address in RDRAM
   /// <summary>
   /// These fields are filled on first use and never cleared, so changes to the state array made
   /// later don't show in them.
   /// </summary>
   bool[]? _flags;
   IReadOnlyList<CheckpointCharacter>? _party;
   IReadOnlyList<CheckpointCharacter>? _kept;
   Build? _build;
   CheckpointPlace? _place;
   IReadOnlyList<CheckpointMemory>? _memories;

   AresCheckpoint(byte[] state, int rdramStart, uint funnel)
   {
      _state = state;
      _base = rdramStart;
      _funnel = funnel;
   }

   /// <summary>The 5,627 flags of the flag table, in order.</summary>
   public IReadOnlyList<bool> Flags => _flags ??= Enumerable.Range(0, FlagCount).Select(i => ReadByte(_funnel + HeaderSize + (uint)(i * EntrySize + ValueOffset)) != 0).ToArray();

   public static AresCheckpoint Read(string path) => Read(File.ReadAllBytes(path));

   /// <summary>Reads a raw RDRAM dump, which is gunzipped first when its name ends in .gz.</summary>
   public static AresCheckpoint FromRdram(string path)
   {
      using var file = File.OpenRead(path);
      using Stream load = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase) ? new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress) : file;
      // The capacity is only a preallocation; a dump of the wrong size still reaches the byte
      // overload and is rejected there.
      using var raw = new MemoryStream(RdramSize);
      load.CopyTo(raw);

      return FromRdram(raw.ToArray());
   }

   public static AresCheckpoint FromRdram(byte[] rdram)
   {
      if (rdram.Length != RdramSize)
         throw new InvalidDataException($"RAM is 0x{RdramSize:X} bytes, not 0x{rdram.Length:X}.");

      // Four bytes are added in front for the magic, so Read accepts the buffer and finds RDRAM at
      // offset 4.
      var whole = new byte[4 + RdramSize];
      "BST1"u8.CopyTo(whole);

      // A save state keeps RDRAM with the bytes of each 32-bit word reversed against a raw dump.
      for (var at = 0; at < RdramSize; at += 4)
         BinaryPrimitives.WriteUInt32LittleEndian(whole.AsSpan(4 + at), BinaryPrimitives.ReadUInt32BigEndian(rdram.AsSpan(at)));

      return Read(whole);
   }

   public static AresCheckpoint Read(byte[] state)
   {
      if (state.Length < 4 || state[0] != 'B' || state[1] != 'S' || state[2] != 'T' || state[3] != '1')
         throw new InvalidDataException("Not an ares state (no BST1 magic).");

      (int at, uint funnel)? found = null;

      // Every byte offset is tried, not only word-aligned ones, and a match needs fixed bytes at
      // +2, +3, +6 and +7.
      for (var q = 4; q + HeaderSize <= state.Length; q++)
      {
         if (state[q + 2] != 0xfb || state[q + 3] != 0x15 || state[q + 6] != 0x89 || state[q + 7] != 19)
            continue;

         // These two header words are the start and end addresses of the entries, read in the
         // state's stored order.
         var body = Word(state, q + 8);
         var end = Word(state, q + 12);

         // The entries must be word-aligned, lie in KSEG0 RAM and span exactly 5,627 × 8 = 45,016
         // bytes. The lower bound keeps body − 32 inside RAM as well.
         if ((body & 3) != 0 || body < 0x8000_0020 || body >= 0x8080_0000 || end != body + 45_016)
            continue;

         var funnel = body - HeaderSize;
         // The header sits at state offset q and at RDRAM offset funnel & 0x7fffff, so RDRAM
         // starts at the difference. For example, funnel 0x800F0000 found at q = 0x0F0004 gives a
         // start of 4.
         var phys = q - ((int)(funnel & 0x7f_ffff));

         // The start is rejected if RDRAM would overlap the magic or run past the end of the
         // state.
         if (phys < 4 || phys + RdramSize > state.Length)
            continue;

         // The scan continues after a hit, so a second match throws instead of one of them being
         // chosen.
         if (found is not null)
            throw new InvalidDataException("The flag table is in this state more than once.");

         found = (phys, funnel);
      }

      return found is { } f
         ? new AresCheckpoint(state, f.at, f.funnel)
         : throw new InvalidDataException("Can't find the flag table in this state, so can't tell where RAM is.");
   }

   /// <summary>
   /// Builds are tried in array order, and the first whose party pointer passes PartyAt is kept for
   /// all later reads.
   /// </summary>
   Build WhichBuild() => _build ??= Builds.FirstOrDefault(b => PartyAt(b.PartyPointer) is not null)
      ?? throw new InvalidDataException("Can't find the party in this state, so can't tell which build it's of.");

   public IReadOnlyList<CheckpointCharacter> Party => _party ??= ReadParty();

   /// <summary>The characters held outside the party, in slots 4 to 8 of the kept store.</summary>
   public IReadOnlyList<CheckpointCharacter> Kept => _kept ??= ReadKept();

   /// <summary>Where the party is standing. Three halfwords are read at globals+0x38c, globals+0x372 and globals+0x374. A position and a two-float facing follow at
   /// globals+0xfe4.</summary>
   public CheckpointPlace Place => _place ??= ReadPlace();

   /// <summary>The occupied entries of the 19-entry chart, 12 bytes each.</summary>
   public IReadOnlyList<CheckpointMemory> Memories => _memories ??= ReadMemories();

   /// <summary>
   /// Both counters are words inside the terrain block, at +32 for Time and +52 for PlayTime,
   /// reached through the build's terrain pointer.
   /// </summary>
   public uint Time => ReadWord(ReadWord(WhichBuild().TerrainPointer) + 32);

   public uint PlayTime => ReadWord(ReadWord(WhichBuild().TerrainPointer) + 52);

   /// <summary>The weather, read from the terrain block and from globals+0x394.</summary>
   public CheckpointWeather Weather
   {
      get
      {
         var terrain = ReadWord(WhichBuild().TerrainPointer);
         var globals = WhichBuild().Globals;
         var twin = globals + 916;

         return new CheckpointWeather(
            ReadByte(terrain + 4), ReadByte(terrain + 6), Float(terrain + 8), Float(terrain + 12), Float(terrain + 16),
            new Vector3(Float(terrain + 20), Float(terrain + 24), Float(terrain + 28)), ReadByte(terrain + 2), ReadByte(twin + 3),
            Float(twin + 4), Float(twin + 12));
      }
   }

   CheckpointPlace ReadPlace()
   {
      var at = WhichBuild().Globals;
      // forward is globals+0xfe4: three floats of position, then two floats of facing.
      var forward = at + 4068;

      return new CheckpointPlace(
         Half(at + 908), Half(at + 882), Half(at + 884),
         new Vector3(Float(forward), Float(forward + 4), Float(forward + 8)),
         new Vector2(Float(forward + 12), Float(forward + 16)));
   }

   List<CheckpointMemory> ReadMemories()
   {
      var chart = WhichBuild().VoxelChart;
      var memories = new List<CheckpointMemory>();

      for (uint i = 0; i < ChartEntries; i++)
      {
         // Entry i starts at chart + 12·i, so entry 3 starts at chart + 36, and it counts as
         // occupied when its byte at +2 is nonzero.
         var at = chart + (i * ChartEntrySize);

         if (ReadByte(at + 2) != 0)
            memories.Add(new((short)Half(at), ReadByte(at + 3), ReadByte(at + 4), ReadByte(at + 5), ReadByte(at + 6), ReadByte(at + 7), ReadWord(at + 8)));
      }

      return memories;
   }

   /// <summary>
   /// Builds a big-endian halfword from two bytes, with ReadByte handling the word swap.
   /// </summary>
   int Half(uint address) => (ReadByte(address) << 8) | ReadByte(address + 1);

   /// <summary>
   /// Reinterprets the word's bits as an IEEE single-precision float.
   /// </summary>
   float Float(uint address) => BitConverter.Int32BitsToSingle((int)ReadWord(address));

   /// <summary>The party's gold.</summary>
   public uint Gold => ReadWord(FindParty() + 20);

   /// <summary>The occupied slots of the party's inventory. It has 252 records of 24 bytes each, and every record's count sits at +20.</summary>
   public IReadOnlyList<CheckpointStack> Inventory
   {
      get
      {
         // The word at party+16 points to the inventory array, whose records begin 4 bytes in.
         var array = ReadWord(FindParty() + 16);
         var kept = new List<CheckpointStack>();

         for (uint slot = 0; slot < InventorySlots; slot++)
         {
            // For example, slot 2's record starts at array + 4 + 48.
            var at = array + 4 + (slot * InventoryEntrySize);
            var tally = ReadWord(at + 20);

            // A count of zero or one with the top bit set is treated as an empty slot, and kept
            // stacks carry their original slot index.
            if (tally is > 0 and < 0x8000_0000)
               kept.Add(new((int)slot, Item(at), (int)tally));
         }

         return kept;
      }
   }

   /// <summary>
   /// The record holds an ID halfword at +0, a second halfword at +10 and pointers at +12 and +16.
   /// Each pointed-to value is read only when its pointer is in RAM; otherwise it is null.
   /// </summary>
   CheckpointItem Item(uint instance)
   {
      var item = ReadWord(instance + 12);
      var action = ReadWord(instance + 16);

      return new(
         (ushort)((ReadByte(instance) << 8) | ReadByte(instance + 1)),
         (ReadByte(instance + 10) << 8) | ReadByte(instance + 11),
         InRam(item) ? ((int)ReadByte(item), (int)(sbyte)ReadByte(item + 1)) : null,
         InRam(action) ? ReadByte(action + 4) : null);
   }

   CheckpointItem? OptionalItem(uint pointer) => InRam(pointer) ? Item(pointer) : null;

   uint FindParty()
   {
      return PartyAt(WhichBuild().PartyPointer) ?? throw new InvalidDataException("Can't find the party in this state.");
   }

   /// <summary>
   /// A party record has four member pointers, each of which must be zero or in RAM. The number of
   /// nonzero pointers must equal the byte at +36, and each member's first byte must be 2;
   /// otherwise the result is null.
   /// </summary>
   uint? PartyAt(uint pointer)
   {
      var party = ReadWord(pointer);

      if (!InRam(party))
         return null;

      var format = Enumerable.Range(0, 4).Select(i => ReadWord(party + (uint)(i * 4))).ToList();

      return format.All(m => m == 0 || InRam(m))
         && format.Count(m => m != 0) == ReadByte(party + 36)
         && format.Where(m => m != 0).All(m => ReadByte(m) == 2)
            ? party
            : null;
   }

   List<CheckpointCharacter> ReadParty()
   {
      var party = FindParty();

      // Zero slots are dropped while the order is kept, and PartyAt has already checked the
      // nonzero pointers.
      return Enumerable.Range(0, 4).Select(slot => ReadWord(party + (uint)(slot * 4))).Where(sheet => sheet != 0).Select(ReadSheet).ToList();
   }

   List<CheckpointCharacter> ReadKept()
   {
      var store = ReadWord(WhichBuild().KeptPointer);

      if (!InRam(store))
         return [];

      // Range(4, 5) covers slots 4 to 8, which are the words at store+16 to store+32, and pointers
      // outside RAM are skipped.
      return Enumerable.Range(4, 5).Select(slot => ReadWord(store + (uint)(slot * 4))).Where(sheet => InRam(sheet)).Select(ReadSheet).ToList();
   }

   CheckpointCharacter ReadSheet(uint sheet)
   {
      var exp = ReadWord(sheet + 20);
      var stats = ReadWord(sheet + 24);
      var skills = ReadWord(sheet + 28);
      var spellBook = ReadWord(sheet + 44);

      var spells = new List<(ushort Id, int Level)>();
      uint spellArray = default;

      // The spell array is read only when the book pointer is in RAM. The count byte at
      // spellBook+4 is read again on every pass.
      if (InRam(spellBook) && InRam(spellArray = ReadWord(spellBook)))
      {
         for (uint i = 0; i < ReadByte(spellBook + 4); i++)
         {
            var pointer = ReadWord(spellArray + (i * 4));

            if (InRam(pointer))
               spells.Add(((ushort)((ReadByte(pointer) << 8) | ReadByte(pointer + 1)), ReadByte(pointer + 20)));
         }
      }

      var worn = ReadWord(sheet + 32);
      var gear = ReadWord(sheet + 40);
      // The gear block holds the slot-array pointer at +0 and the count byte at +4.
      var slots = InRam(gear) ? ReadWord(gear) : 0;

      var character = new CheckpointCharacter(
         (ushort)((ReadByte(sheet) << 8) | ReadByte(sheet + 1)),
         Bytes(stats, 7), Signed(stats + 7, 7), Bytes(stats + 14, 7), Signed(stats + 21, 7),
         Signed(skills, 24), Signed(skills + 24, 24),
         ReadWord(exp + 4), ReadWord(exp + 8), ReadByte(exp + 1),
         ReadByte(exp + 2), ReadByte(exp + 3), ReadByte(exp + 12),
         spells)
      {
         Weapon = OptionalItem(ReadWord(sheet + 36))
      };

      character.Armor = InRam(worn) ? OptionalItem(ReadWord(worn)) : null;
      character.Shield = InRam(worn) ? OptionalItem(ReadWord(worn + 4)) : null;

      // All 12 slot words are read, and a slot whose pointer isn't in RAM comes out as null.
      character.Gear = InRam(slots) ? [.. Enumerable.Range(0, 12).Select(i => OptionalItem(ReadWord(slots + (uint)(i * 4)))!)] : [];
      character.GearCount = InRam(gear) ? ReadByte(gear + 4) : 0;

      return character;
   }

   int[] Bytes(uint address, int count) => Enumerable.Range(0, count).Select(i => (int)ReadByte(address + (uint)i)).ToArray();

   int[] Signed(uint address, int count) => Enumerable.Range(0, count).Select(i => (int)(sbyte)ReadByte(address + (uint)i)).ToArray();

   /// <summary>
   /// This is the cached KSEG0 window, 0x80000000 to 0x807FFFFF, which maps onto the 8 MiB of
   /// RDRAM.
   /// </summary>
   static bool InRam(uint address) => address is >= 0x8000_0000 and < 0x8080_0000;

   /// <summary>
   /// The state stores each word little-endian, so XOR 3 flips the byte's position within its word.
   /// For example, address 0x80000001 is read from state offset base+2.
   /// </summary>
   public byte ReadByte(uint address) => _state[_base + (Physical(address) ^ 3)];
   /// <summary>
   /// Unaligned addresses throw. A little-endian read of the stored word yields the big-endian
   /// value the game sees.
   /// </summary>
   public uint ReadWord(uint address) => (address & 3) != 0 ? throw new ArgumentException($"{address:x8} isn't word-aligned.", nameof(address)) : Word(_state, _base + Physical(address));

   static uint Word(byte[] state, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(state.AsSpan(offset, 4));

   static int Physical(uint address) => address is >= 0x8000_0000 and < 0x8080_0000 ? (int)address & 0x7f_ffff : throw new ArgumentOutOfRangeException(nameof(address), $"{address:x8} isn't in KSEG0's RDRAM.");

   sealed record Build(uint Globals, uint PartyPointer, uint TerrainPointer, uint VoxelChart, uint KeptPointer);

   /// <summary>
   /// The order matters, because WhichBuild takes the first build whose party check passes.
   /// </summary>
   static readonly Build[] Builds =
   [
      new(0x800d8088, 0x800d9684, 0x800e303c, 0x800e0a74, 0x800da4e0),
      new(0x800e68a8, 0x800e7ea0, 0x800f1bbc, 0x800ef5e4, 0x800e8f10),
   ];
}
