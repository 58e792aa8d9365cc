using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A dice roll: <see cref="Count"/> dice of <see cref="Sides"/> sides, plus a flat bonus.
/// </summary>
public sealed record Dice(
	int Count,
	int Sides = 6,
	int Flat = 0)
	{
	}

/// <summary>
/// How strong a spell effect is: a flat part, optionally plus <see cref="PerLevel"/>
/// per level.
/// </summary>
public sealed record Magnitude(
	int Flat = 0,
	float PerLevel = 0)
	{
	public int At(int level) => Flat + (int)(PerLevel*level);

	public static Magnitude Fixed(int amount) => new(Flat: amount);

	public static Magnitude Per(float perLevel) => new(PerLevel: perLevel);
	}

/// <summary>
/// How long a spell effect lasts: a flat part, optionally plus <see cref="PerLevel"/> per level,
/// or without end when <see cref="Battle"/> is set.
/// </summary>
public sealed record EffectDuration(
	int  PerLevel = 0,
	uint Flat     = 0,
	bool Battle   = false)
	{
	public uint At(int level) => Battle ? uint.MaxValue : (uint)(Flat + (PerLevel*level));
	}
