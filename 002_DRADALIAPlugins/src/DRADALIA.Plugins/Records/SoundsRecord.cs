namespace DRADALIA.Plugins.Records;


/// <summary>Sounds record; indexed by its own ID.</summary>
public sealed record SoundsRecord(
    RecordId Id,                        // this record's own ID
    MenuSounds Menu,                    // menu click sounds
    IReadOnlyList<RecordId> Script,     // script sound references
    RecordId Experience,                // experience gain sound
    RecordId GoldGained,                // gold gained sound
    RecordId GoldPaid,                  // gold paid sound
    IReadOnlyList<RecordId> Containers, // container sound references
    IReadOnlyList<RecordId> Explosions, // explosion sound references
    RecordId Rain,                      // rain sound reference
    IReadOnlyList<RecordId> Thunder,    // thunder sound references
    RecordId Title,                     // title sound reference
    RecordId Credits,                   // credits sound reference
    IReadOnlyList<BodyKind> Kinds);     // body kinds with their surface sound rules
