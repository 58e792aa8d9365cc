namespace DRADALIA.Rom.Rig;

/// <summary>
/// One spell-effect / effect-field slot, packed in 31 bits: 4-bit power, 6-bit kind, 5-bit
/// margin, harmful flag, 12-bit timer. An all-zero slot stores as null.
/// </summary>
public sealed record PakEffect(int Power, int Kind, int Margin, bool Harmful, int Timer)
{
    internal static PakEffect? Read(ref BitReader bits)
    {
        var e = new PakEffect((int)bits.Read(4), (int)bits.Read(6),
            (int)bits.Read(5), bits.Read(1) != 0,
            (int)bits.Read(12));
        // Records compare by value, so a slot whose five fields are all zero reads back as null
        // rather than as an empty effect.
        return e == new PakEffect(0, 0, 0, false, 0) ? null : e;
    }

    internal static void Write(ref BitWriter bits, PakEffect? e)
    {
        // Null is written as all zeros, which Read turns back into null.
        e ??= new PakEffect(0, 0, 0, false, 0);
        // Field order and widths must match Read exactly: 4+6+5+1+12 = 31 bits.
        bits.Write((uint)e.Power, 4);
        bits.Write((uint)e.Kind, 6);
        bits.Write((uint)e.Margin, 5);
        bits.Write(e.Harmful ? 1u : 0u, 1);
        bits.Write((uint)e.Timer, 12);
    }
}

/// <summary>
/// The carried potion, packed in 20 bits: kind, power and timer. An all-zero potion stores as null.
/// </summary>
public sealed record PakPotion(int Kind, int Power, int Timer)
{
    internal static PakPotion? Read(ref BitReader bits)
    {
        var p = new PakPotion((int)bits.Read(4), (int)bits.Read(4),
            (int)bits.Read(12));
        return p == new PakPotion(0, 0, 0) ? null : p;
    }

    internal static void Write(ref BitWriter bits, PakPotion? p)
    {
        p ??= new PakPotion(0, 0, 0);
        // Same order and widths as Read: 4+4+12 = 20 bits.
        bits.Write((uint)p.Kind, 4);
        bits.Write((uint)p.Power, 4);
        bits.Write((uint)p.Timer, 12);
    }
}

/// <summary>
/// Overland weather: a raw intensity plus fog, storm and precipitation values.
/// </summary>
public sealed record PakWeather(int Intensity, int Fog, int Storm, int Precipitation);
