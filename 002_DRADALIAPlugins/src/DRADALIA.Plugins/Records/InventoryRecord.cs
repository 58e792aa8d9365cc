using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>How the inventory behaves.</summary>
public sealed record InventoryRecord(
    RecordId Id,
    int StackLimit,
    int GeneralSlots,
    RecordId Spice,
    RecordId Herb,
    RecordId Gemstone,
    RecordId DefaultIcon,
    float MerchantStep,
    float SellShare,
    IReadOnlyList<RecordId> Refused,
    IReadOnlyList<ItemReplacement> Replaced,
    RecordId FirstPotionFlag,
    InventoryMessages? Messages = null);

/// <summary>An item that is swapped for another one.</summary>
public sealed record ItemReplacement(RecordId Item, RecordId With);

/// <summary>Texts shown to the player by the inventory.</summary>
public sealed record InventoryMessages(string PotionNotNow, string PotionNotInTrek, string ScrollNoSpell);
