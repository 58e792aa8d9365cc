using System.IO;
using DRADALIA.Plugins;
using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Import;

/// <summary>One place writes a DB ID as a plugin ID.</summary>
internal static class DbRecordIds
{
   /// <summary>The plugin ID an original DB ID becomes.</summary>
   public static RecordId? For(ItemId id) => id.Type switch
   {
      DbType.Entity => RecordId.Hex("entity", id.Value),
      DbType.DialogEntity => RecordId.Hex("dialogentity", id.Value),
      DbType.Spell => RecordId.Hex("spell", id.Value),
      DbType.Loot => RecordId.Hex("loot", id.Value),
      DbType.Weapon => RecordId.Hex("weapon", id.Value),
      DbType.Armor or DbType.Shield => RecordId.Hex("armor", id.Value),
      DbType.Misc or DbType.Helmet or DbType.Cloak or DbType.Glove or DbType.Ring or DbType.Wand or DbType.Belt
         or DbType.Boots or DbType.Potion or DbType.Scroll or DbType.KeyItem or DbType.Amulet =>
         RecordId.Hex("item", id.Value),
      _ => null
   };

   /// <summary>
   /// Throws InvalidDataException when For returns null, meaning the DB type maps to no record
   /// kind. A non-null where is prefixed as "where: " so the message says which lookup failed.
   /// </summary>
   public static RecordId Required(ItemId id, string? where = null) => For(id) is { } r
      ? r
      : throw new InvalidDataException($"{(where is null ? "" : where + ": ")}DB ID {id} has no record.");

   /// <summary>An item by its number alone; the plugin resolves the type.</summary>
   public static RecordId Item(ushort id) => For(new ItemId(id)) ?? RecordId.Hex("item", id);

   /// <summary>
   /// Flags use decimal IDs, unlike the hex IDs that DB records get above.
   /// </summary>
   public static RecordId Flag(int flag) => RecordId.Decimal("flag", flag);
}
