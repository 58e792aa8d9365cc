namespace DRADALIA.Plugins.Records;

/// <summary>Time-of-day branch. Single yes/no.
/// <para>
/// <paramref name="Night"/> — spell takes the night branch; if
/// false, the day branch.
/// </para>
/// </summary>
public sealed record PartOfDayEffect(bool Night) : Effect;
