using DRADALIA.Plugins;
using static DRADALIA.Plugins.RecordId;

namespace DRADALIA.Core.Characters;

/// <summary>
/// The identifier a stat is keyed by in a chapter's records — a decimal of its value.
/// </summary>
public static class StatId
{
	public static RecordId Record(Stat stat) => Decimal("stat", (int)stat);

	public static Stat FromRecord(RecordId record)
	{
		if (record.Type != "stat")
			throw new ArgumentException($"{record} isn't a stat.", nameof(record));
		// The cast accepts numbers that name no Stat; a non-numeric key makes int.Parse throw.
		return (Stat)int.Parse(record.Key);
	}
}
