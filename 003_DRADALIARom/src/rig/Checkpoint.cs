namespace DRADALIA.Rom.Rig;

public sealed record CheckpointCharacter(ushort Id,
    IReadOnlyList<int> Trained, IReadOnlyList<int> Current,
    IReadOnlyList<int> Base, IReadOnlyList<int> Modified,
    IReadOnlyList<int> SkillBase, IReadOnlyList<int> SkillModified,
    uint TotalExp, uint SpendableExp,
    int School, int Protection, int Damage, int Flags,
    IReadOnlyList<(ushort Id, int Level)> Spells) {

    public CheckpointItem? Weapon { get; init; }
    public CheckpointItem? Armor { get; init; }
    public CheckpointItem? Shield { get; init; }
    public IReadOnlyList<CheckpointItem> Gear { get; init; } = [];
    public int GearCount { get; init; }
}

public sealed record CheckpointWeather(int Kind, int Precipitation,
    float Intensity, float Fog, float Storm, System.Numerics.Vector3 Wind,
    int PartOfDay, int Falling, float FallIntensity, float FogTime);
