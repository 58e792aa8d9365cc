namespace DRADALIA.Plugins.Records;

/// <summary>The armour slots the file names: 0 and 1.</summary>
public enum ArmorSlot { Body, Shield }

/// <summary>How a character speaks an element: 0 none, 1 lunar,
/// 2 solar.</summary>
public enum Aspect { None, Lunar, Solar }

/// <summary>The flags of a camera script, bits 0..15.</summary>
[Flags]
public enum CameraFlags
{
    /// <summary>
    /// Bits 0..4 choose the move style. Pan | Sine is 6, and bits 5..7 have no name.
    /// </summary>
    None = 0, Cut = 1, Pan = 2, Sine = 4, EaseIn = 8, EaseOut = 16,
    /// <summary>
    /// The upper byte names only bits 8, 9, 13, 14 and 15. Position is 0x8000, the top of the 16
    /// bits the summary gives.
    /// </summary>
    Distance = 1 << 8, Pitch = 1 << 9, Track = 1 << 13, Aim = 1 << 14, Position = 1 << 15,
}

/// <summary>The fade of a cinematic.</summary>
public enum CinematicFadeColor { Clear, Black, White, Red }

/// <summary>The container archetypes, and the escape hatch.</summary>
public enum ContainerKind { Chest, Sack, Crate, Barrel, Herb, Spice, Gem, Custom }

/// <summary>One dialogue command's numeric id.</summary>
public enum DialogueCommand
{
    /// <summary>
    /// The values are explicit because they are the numeric command ids. 0..2, 19, 55 and 59 have
    /// no name, so renumbering or filling those gaps changes what existing data means.
    /// </summary>
    SetSpeaker = 3,
    CameraCutTo = 4, CameraCutToActor = 5, CameraOn = 6, CameraOnActor = 7,
    CameraAngleTo = 8, CameraAngleToActor = 9, CameraPanTo = 10, CameraPanToActor = 11,
    CameraSineTo = 12, CameraSineToActor = 13, CameraTrackOn = 14, CameraTime = 15,
    AddEnemy = 16, FaceRefPoint = 17, CreateActor = 18,
    SetCollideByte = 20, SetBattlefield = 21, SetAniByte = 22,
    CheckMember = 23, CheckFlag = 24, CheckSkill = 25, CheckItem = 26,
    CheckBestStat = 27, CheckWorstStat = 28, CheckSpeakerStat = 29,
    CheckPartySize = 30, CheckGold = 31,
    SetFlag = 32, ClearFlag = 33, EndDialogue = 34, FadeOut = 35,
    AddGold = 36, TakeGold = 37, AddItem = 38, TakeItem = 39,
    WalkTo = 40, RunTo = 41, PlayAnimation = 42, PlaySound = 43,
    Shop = 44, Battle = 45, Train = 46, AddMember = 47, RemoveMember = 48,
    Unimplemented = 49, RandomLine = 50, ShowItem = 51, HideItem = 52,
    /// <summary>
    /// Named so that id 53 converts to a member instead of an unnamed number.
    /// </summary>
    Unknown53 = 53,
    /// <summary>
    /// AddExp is 56 and ResetVisited is 60, leaving 55 and 59 unnamed.
    /// </summary>
    CampHeal = 54, AddExp = 56, Wait = 57, WaitForCamera = 58, ResetVisited = 60,
}

/// <summary>The speaker modes of a cutscene file.</summary>
public enum DialogueMode
{
    /// <summary>
    /// Implicit values 0..4 in this order. Inserting a mode renumbers every mode after it.
    /// </summary>
    Conversation, Cutscene, Backdrop, Sign, Help,
}

/// <summary>A cutscene's node kinds.</summary>
public enum DialogueNodeKind { Line, If, Case, Menu }

/// <summary>What a spell may aim at.</summary>
public enum EffectFor
{
    /// <summary>
    /// Any is 0, so an unset or default EffectFor reads as Any.
    /// </summary>
    Any,
    /// <summary>1.</summary>
    Allies,
    /// <summary>2.</summary>
    Opponents,
    /// <summary>3: the caster alone.</summary>
    Caster,
    /// <summary>4: meant for a later turn.</summary>
    Future,
}

/// <summary>An effect's element, as the runtime reads it: 17 names.</summary>
public enum Element
{
    /// <summary>
    /// The values are the positions 0..16, from None at 0 to Holy at 16. The order is the numeric
    /// mapping, so no name may be inserted or moved.
    /// </summary>
    None, Earth, Solar, Physical, Necromancy, Fire, Lunar, Naming,
    Water, Magic, Air, Star, Elemental, Chaos, Cutting, Smashing, Holy,
}

/// <summary>The entity types a world's enemies are chosen by at
/// random.</summary>
public enum EntityCategory
{
    /// <summary>0.</summary>
    Generic,
    /// <summary>1.</summary>
    Humanoid,
    /// <summary>2.</summary>
    Named,
    /// <summary>3.</summary>
    Party,
    /// <summary>4.</summary>
    Undead,
    /// <summary>5.</summary>
    Chaos = 5,
    /// <summary>6.</summary>
    Natural,
}

/// <summary>How a gate's condition is evaluated: as logic, as a value
/// to compare, or as a flag counted rather than tested.</summary>
public enum FlagFormulaKind { Logic, Value, Count }

/// <summary>One step of a gate's arithmetic over its flags.</summary>
public enum FlagOperation
{
    /// <summary>
    /// Implicit values 0..8, with And at 0, so a default FlagOperation is And. Reordering changes
    /// every stored operation.
    /// </summary>
    And, Or, Xor, Not, Mask, Equal, Greater, Less, NotEqual,
}

/// <summary>What an item is to the code that moves it.</summary>
public enum ItemKind
{
    /// <summary>=1.</summary>
    Misc = 1,
    /// <summary>=5.</summary>
    Armor = 5,
    /// <summary>=6.</summary>
    Shield,
    /// <summary>=7.</summary>
    Weapon,
    /// <summary>=9.</summary>
    Helmet = 9,
    /// <summary>=10.</summary>
    Cloak,
    /// <summary>=11.</summary>
    Gloves,
    /// <summary>=12.</summary>
    Ring,
    /// <summary>=13.</summary>
    Wand,
    /// <summary>=14.</summary>
    Belt,
    /// <summary>=15.</summary>
    Boots,
    /// <summary>=16.</summary>
    Potion,
    /// <summary>=17.</summary>
    Scroll,
    /// <summary>=18.</summary>
    Key,
    /// <summary>=19.</summary>
    Amulet,
}

/// <summary>How a light decides its strength.</summary>
public enum LightKind { Static, Alternate, Sine, Random }

/// <summary>Which school a spell belongs to.</summary>
public enum MagicSchool
{
    /// <summary>0.</summary>
    Chaos,
    /// <summary>1.</summary>
    Elemental,
    /// <summary>2.</summary>
    Naming,
    /// <summary>3.</summary>
    Necromancy,
    /// <summary>4.</summary>
    None,
    /// <summary>5.</summary>
    Star,
}

/// <summary>Which chunk coordinate a marker is labelled with.</summary>
public enum MinimapAxis { X, Y, Z }

/// <summary>Which neighbours a chunk connects to, as a packed
/// byte.</summary>
[Flags]
public enum Neighbours
{
    /// <summary>
    /// The diagonals use the low four bits and the four sides the high four, so every combination
    /// fits in one byte. All eight together is 255.
    /// </summary>
    None = 0,
    NorthWest = 1,
    NorthEast = 2,
    SouthWest = 4,
    SouthEast = 8,
    North = 16,
    South = 32,
    West = 64,
    East = 128,
}

/// <summary>A package's expansion condition.</summary>
public enum PakVariant
{
    /// <summary>Any.</summary>
    Any,
    /// <summary>Expansion.</summary>
    With,
    /// <summary>Original.</summary>
    Without,
}

/// <summary>A scene object's flags.</summary>
[Flags]
public enum SceneObjectFlags
{
    /// <summary>0.</summary>
    None = 0,
    /// <summary>Bit 0: walked-on collision.</summary>
    Solid = 1,
    /// <summary>Bit 2: draw only when near.</summary>
    DrawWhenNear = 4,
    /// <summary>Bit 3, with no confirmed name.</summary>
    Unknown8 = 8,
    /// <summary>It is posed with its own tint.</summary>
    Tint = 16,
    /// <summary>Fullbright.</summary>
    Fullbright = 32,
    /// <summary>Its rendering is deferred.</summary>
    Deferred = 64,
}

/// <summary>What a sound played with does, as flag bits.</summary>
[Flags]
public enum SoundFlags
{
    /// <summary>0</summary>
    None = 0,
    /// <summary>Bit 0</summary>
    Loop = 1 << 0,
    /// <summary>Bit 1</summary>
    Repeat = 1 << 1,
    /// <summary>Bit 2 (0x0004): never attenuate.</summary>
    NoFalloff = 1 << 2,
    /// <summary>Bit 3 (0x0008): no stereo pan.</summary>
    NoPan = 1 << 3,
    /// <summary>Bit 4 (0x0010): a music channel.</summary>
    Music = 1 << 4,
}

/// <summary>A spell's special condition.</summary>
public enum SpellSpecial
{
    /// <summary>0.</summary>
    None,
    /// <summary>1.</summary>
    TrueName,
    /// <summary>2.</summary>
    Heavy,
    /// <summary>3.</summary>
    SolarAspect,
    /// <summary>4.</summary>
    LunarAspect,
    /// <summary>5.</summary>
    Day,
    /// <summary>6.</summary>
    Night,
}

/// <summary>How many targets a spell takes.</summary>
public enum SpellTargetCount
{
    /// <summary>0.</summary>
    Self,
    /// <summary>1.</summary>
    One,
    /// <summary>2.</summary>
    All,
    /// <summary>3.</summary>
    ByLevel,
}

/// <summary>What a spell may aim at.</summary>
public enum SpellTargetType
{
    /// <summary>0.</summary>
    Field,
    /// <summary>1.</summary>
    Party,
    /// <summary>2.</summary>
    Enemy,
    /// <summary>3.</summary>
    Area,
    /// <summary>4.</summary>
    All,
}

/// <summary>A trigger's effect: which of the action shapes it
/// runs.</summary>
public enum TriggerKind
{
    /// <summary>0.</summary>
    Nothing0,
    /// <summary>1.</summary>
    SetFlag,
    /// <summary>2.</summary>
    Animate,
    /// <summary>3.</summary>
    Nothing3,
    /// <summary>4.</summary>
    ChangeCollision,
    /// <summary>5.</summary>
    Nothing5,
}

/// <summary>Whether an animation wanders on its own while it plays:
/// bit 0 walks it, bit 1 turns it, both.</summary>
[Flags]
public enum WanderFlags
{
    /// <summary>Off.</summary>
    None = 0,
    /// <summary>Bit 0.</summary>
    Move = 1,
    /// <summary>Bit 1.</summary>
    Rotate = 2,
}

/// <summary>The eleven classes weapons fall into.</summary>
public enum WeaponClass
{
    /// <summary>Bite.</summary>
    Bite,
    /// <summary>Breath.</summary>
    Breath,
    /// <summary>Claw.</summary>
    Claw,
    /// <summary>Hafted.</summary>
    Hafted,
    /// <summary>Missile.</summary>
    Missile,
    /// <summary>Pole.</summary>
    Pole,
    /// <summary>Spit.</summary>
    Spit,
    /// <summary>Sting.</summary>
    Sting,
    /// <summary>Sword.</summary>
    Sword,
    /// <summary>Thrown.</summary>
    Thrown,
    /// <summary>Tusk.</summary>
    Tusk,
}
