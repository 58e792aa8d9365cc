namespace DRADALIA.Plugins;

/// <summary>What is done to a flag.</summary>
public enum FlagAccess { Read, Set, Clear }

/// <summary>A flag's role in the registry: how a reader should treat
/// it, and what it attaches to.</summary>
public enum FlagRole
{
    /// <summary>0.</summary>
    ScriptOp,
    /// <summary>1.</summary>
    ScriptDone,
    /// <summary>2.</summary>
    ScriptBattle,
    /// <summary>3.</summary>
    ItemGiven,
    /// <summary>4.</summary>
    ItemTaken,
    /// <summary>5.</summary>
    KeyItem,
    /// <summary>6.</summary>
    MemberAdded,
    /// <summary>7.</summary>
    MemberRemoved,
    /// <summary>8.</summary>
    Member,
    /// <summary>9.</summary>
    DerivedInput,
    /// <summary>10.</summary>
    JournalAdds,
    /// <summary>11.</summary>
    JournalListed,
    /// <summary>12.</summary>
    ObjectVisible,
    /// <summary>13.</summary>
    ObjectEnabled,
    /// <summary>14.</summary>
    ObjectUsed,
    /// <summary>15.</summary>
    PartyBeaten,
    /// <summary>16.</summary>
    PartyTalkedTo,
    /// <summary>17.</summary>
    PartyFought,
    /// <summary>18.</summary>
    ContainerOpened,
    /// <summary>19.</summary>
    ContainerExploded,
    /// <summary>20.</summary>
    DoorLocked,
    /// <summary>21.</summary>
    DoorUnlocked,
    /// <summary>22.</summary>
    TrapArmed,
    /// <summary>23.</summary>
    TrapDisarmed,
    /// <summary>24.</summary>
    SecretFound,
    /// <summary>25.</summary>
    TriggerSets,
    /// <summary>26.</summary>
    ChunkEntered,
    /// <summary>27.</summary>
    Engine,
    /// <summary>28.</summary>
    StartsScript,
}

/// <summary>The shape of a record key.</summary>
public enum KeyKind { Db, Borg, Decimal, Nested }
