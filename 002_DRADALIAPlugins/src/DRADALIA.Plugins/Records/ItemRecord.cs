/*
 * Holds one general item as an immutable sealed record with nineteen init-only properties. Only
 * id, name, icon, price and kind are required; the five numeric stats default to 0 and the nine
 * optional payloads default to null. Payloads such as traits, key-item flags, description, world
 * model and the effect data (effects, duration, visuals, potion use) can each be set
 * independently. Deconstruct returns all nineteen values in constructor order, and the record type
 * supplies value equality and with-copies.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A generic item: rings, amulets, potions, food, runes, scrolls.
/// Optional <see cref="ItemTraits"/> and <see cref="KeyItemFlags"/>
/// payloads, an optional description and world model id, and an
/// optional magic/effect tail (effects, duration, visuals, potion use).
/// </summary>
public sealed record ItemRecord
{
    /// <summary>
    /// For example, new ItemRecord(id, name, icon, 10, kind) yields Price 10, ExpMultiplier,
    /// Damage, Protection and both requirements 0, and every nullable payload null. Named arguments
    /// such as Use: use let a caller set a later parameter without writing out the earlier
    /// defaults.
    /// </summary>
    public ItemRecord(
        RecordId  Id,
        string    Name,
        RecordId  Icon,
        int       Price,
        ItemKind  Kind,
        int       ExpMultiplier = 0,
        int       Damage = 0,
        int       Protection = 0,
        int       RequiredStrength = 0,
        int       RequiredIntelligence = 0,
        GearBonuses? Bonuses = null,
        ItemTraits? Traits = null,
        KeyItemFlags? KeyItem = null,
        string?       Description = null,
        RecordId?     Model = null,
        IReadOnlyList<Effect>? Effects = null,
        EffectDuration?        Duration = null,
        MagicVisuals?          Visuals = null,
        PotionUse?             Use = null)
    {
        this.Id = Id;
        this.Name = Name;
        this.Icon = Icon;
        this.Price = Price;
        this.Kind = Kind;
        this.ExpMultiplier = ExpMultiplier;
        this.Damage = Damage;
        this.Protection = Protection;
        this.RequiredStrength = RequiredStrength;
        this.RequiredIntelligence = RequiredIntelligence;
        this.Bonuses = Bonuses;
        this.Traits = Traits;
        this.KeyItem = KeyItem;
        this.Description = Description;
        this.Model = Model;
        // The record keeps the caller's list instance rather than a copy, so changes made to that
        // list through another reference show up here. Record equality compares this property with
        // the list's default equality, so two items holding equal but separate lists compare
        // unequal.
        this.Effects = Effects;
        this.Duration = Duration;
        this.Visuals = Visuals;
        this.Use = Use;
    }

    public RecordId      Id                   { get; init; }
    public string        Name                 { get; init; }
    public RecordId      Icon                 { get; init; }
    public int           Price                { get; init; }
    public ItemKind      Kind                 { get; init; }
    /// <summary>
    /// Because 0 is both the default and a valid stored value, a record cannot tell an omitted stat
    /// from an explicit 0.
    /// </summary>
    public int           ExpMultiplier        { get; init; }
    public int           Damage               { get; init; }
    public int           Protection           { get; init; }
    public int           RequiredStrength     { get; init; }
    public int           RequiredIntelligence { get; init; }
    /// <summary>
    /// Bonuses, Traits and KeyItem are nullable here, whereas ArmorRecord requires Bonuses. Code
    /// reading them must handle null for items that carry no such payload.
    /// </summary>
    public GearBonuses?  Bonuses              { get; init; }
    public ItemTraits?   Traits               { get; init; }
    public KeyItemFlags? KeyItem              { get; init; }
    public string?       Description          { get; init; }
    /// <summary>Optional world device id; null when absent.</summary>
    public RecordId?     Model                { get; init; }
    /// <summary>Parsed spell effects; null when absent.</summary>
    public IReadOnlyList<Effect>? Effects { get; init; }
    /// <summary>Effect timing; null when absent.</summary>
    public EffectDuration?        Duration { get; init; }
    /// <summary>VFX references; null when absent.</summary>
    public MagicVisuals?          Visuals  { get; init; }
    /// <summary>Potion magnitude; null when absent.</summary>
    public PotionUse?             Use      { get; init; }

    /// <summary>
    /// The out order matches the constructor's parameter order, so var (id, name, ...) = item takes
    /// nineteen variables. Discards (_) skip the unneeded ones.
    /// </summary>
    public void Deconstruct(
        out RecordId  Id,
        out string    Name,
        out RecordId  Icon,
        out int       Price,
        out ItemKind  Kind,
        out int       ExpMultiplier,
        out int       Damage,
        out int       Protection,
        out int       RequiredStrength,
        out int       RequiredIntelligence,
        out GearBonuses? Bonuses,
        out ItemTraits? Traits,
        out KeyItemFlags? KeyItem,
        out string?       Description,
        out RecordId?     Model,
        out IReadOnlyList<Effect>? Effects,
        out EffectDuration?        Duration,
        out MagicVisuals?          Visuals,
        out PotionUse?             Use)
    {
        Id = this.Id;
        Name = this.Name;
        Icon = this.Icon;
        Price = this.Price;
        Kind = this.Kind;
        ExpMultiplier = this.ExpMultiplier;
        Damage = this.Damage;
        Protection = this.Protection;
        RequiredStrength = this.RequiredStrength;
        RequiredIntelligence = this.RequiredIntelligence;
        Bonuses = this.Bonuses;
        Traits = this.Traits;
        KeyItem = this.KeyItem;
        Description = this.Description;
        Model = this.Model;
        // The four effect-related values are passed out as stored and may each be null
        // independently, so an item can carry effects without a duration or visuals.
        Effects = this.Effects;
        Duration = this.Duration;
        Visuals = this.Visuals;
        Use = this.Use;
    }
}
