/*
 * Lists the kinds of Db records, stored as a byte, with None at zero and DialogEntity highest at
 * 20.
 */
namespace DRADALIA.Rom.Db;

using System.Buffers.Binary;

public enum DbType : byte
{
    None = 0,
    Misc = 1,
    Entity = 2,
    Spell = 3,
    Ritual = 4,
    Armor = 5,
    Shield = 6,
    Weapon = 7,
    Loot = 8,
    Helmet = 9,
    Cloak = 10,
    Glove = 11,
    Ring = 12,
    Wand = 13,
    Belt = 14,
    Boots = 15,
    Potion = 16,
    Scroll = 17,
    KeyItem = 18,
    Amulet = 19,
    DialogEntity = 20,
}
