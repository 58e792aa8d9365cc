/*
 * Defines two data records: one holding a character's stat lists, experience, spells and equipped
 * items, and one holding weather values.
 */
namespace DRADALIA.Rom.Rig;

public sealed record CheckpointCharacter(ushort Id,
    IReadOnlyList<int> Trained, IReadOnlyList<int> Current,
    IReadOnlyList<int> Base, IReadOnlyList<int> Modified,
    IReadOnlyList<int> SkillBase, IReadOnlyList<int> SkillModified,
    uint TotalExp, uint SpendableExp,
    int School, int Protection, int Damage, int Flags,
    IReadOnlyList<(ushort Id, int Level)> Spells) {

    /// <summary>
    /// Weapon can only be set in an initializer or with-expression, while Armor, Shield, Gear and
    /// GearCount can still be changed after construction.
    /// </summary>
    public CheckpointItem? Weapon { get; init; }
    public CheckpointItem? Armor { get; set; }
    public CheckpointItem? Shield { get; set; }
    public IReadOnlyList<CheckpointItem> Gear { get; set; } = [];
    /// <summary>
    /// GearCount is stored on its own, and nothing in this record keeps it equal to Gear.Count.
    /// </summary>
    public int GearCount { get; set; }
}

public sealed record CheckpointWeather(int Kind, int Precipitation,
    float Intensity, float Fog, float Storm, System.Numerics.Vector3 Wind,
    int PartOfDay, int Falling, float FallIntensity, float FogTime);
