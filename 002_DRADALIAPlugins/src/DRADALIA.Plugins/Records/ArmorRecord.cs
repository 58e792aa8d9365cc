
/*
 * Holds one armor item's stats as an immutable sealed record. The constructor copies each of its
 * fourteen arguments into an init-only property, and Deconstruct hands the same fourteen values
 * back in the same order. Value equality, hashing and with-copies come from the record type, so
 * two armors whose properties all compare equal are themselves equal.
 */
namespace DRADALIA.Plugins.Records;

/// <summary>
/// An armor item: logic id, display name and icon, price, slot,
/// defense, protection, dexterity, stealth, <c>Unk1D</c>,
/// <c>ExpBonus</c>, gear bonuses, optional traits and an optional
/// world model id.
/// </summary>
public sealed record ArmorRecord
{
    /// <summary>
    /// Parameter order matches Deconstruct, so constructing and deconstructing round-trip
    /// positionally. Traits and Model default to null, so a twelve-argument call builds armor with
    /// neither. Every value is stored exactly as passed.
    /// </summary>
    public ArmorRecord(
        RecordId   Id,
        string     Name,
        RecordId   Icon,
        int        Price,
        ArmorSlot  Slot,
        int        Defense,
        int        Protection,
        int        Dexterity,
        int        Stealth,
        int        Unk1D,
        int        ExpBonus,
        GearBonuses Bonuses,
        ItemTraits? Traits = null,
        RecordId?  Model = null)
    {
        this.Id = Id;
        this.Name = Name;
        this.Icon = Icon;
        this.Price = Price;
        this.Slot = Slot;
        this.Defense = Defense;
        this.Protection = Protection;
        this.Dexterity = Dexterity;
        this.Stealth = Stealth;
        this.Unk1D = Unk1D;
        this.ExpBonus = ExpBonus;
        this.Bonuses = Bonuses;
        // Bonuses is required here, while Traits and Model may stay null.
        this.Traits = Traits;
        this.Model = Model;
    }

    /// <summary>
    /// Init-only setters let a with-expression copy the record with changed stats; for example,
    /// armor with { Defense = 12 } keeps the other thirteen values.
    /// </summary>
    public RecordId       Id         { get; init; }
    public string         Name       { get; init; }
    public RecordId       Icon       { get; init; }
    public int            Price      { get; init; }
    public ArmorSlot      Slot       { get; init; }
    public int            Defense    { get; init; }
    public int            Protection { get; init; }
    public int            Dexterity  { get; init; }
    public int            Stealth    { get; init; }
    public int            Unk1D      { get; init; }
    public int            ExpBonus   { get; init; }
    public GearBonuses    Bonuses    { get; init; }
    public ItemTraits?    Traits     { get; init; }
    /// <summary>Optional world device id; null when absent.</summary>
    public RecordId?      Model      { get; init; }

    /// <summary>
    /// The out order mirrors the constructor, so var (id, name, icon, ...) = armor needs all
    /// fourteen variables. A new property has to be added to the constructor, the property list and
    /// this method together.
    /// </summary>
    public void Deconstruct(
        out RecordId   Id,
        out string     Name,
        out RecordId   Icon,
        out int        Price,
        out ArmorSlot  Slot,
        out int        Defense,
        out int        Protection,
        out int        Dexterity,
        out int        Stealth,
        out int        Unk1D,
        out int        ExpBonus,
        out GearBonuses Bonuses,
        out ItemTraits? Traits,
        out RecordId?  Model)
    {
        Id = this.Id;
        Name = this.Name;
        Icon = this.Icon;
        Price = this.Price;
        Slot = this.Slot;
        Defense = this.Defense;
        Protection = this.Protection;
        Dexterity = this.Dexterity;
        Stealth = this.Stealth;
        Unk1D = this.Unk1D;
        ExpBonus = this.ExpBonus;
        Bonuses = this.Bonuses;
        Traits = this.Traits;
        Model = this.Model;
    }
}
