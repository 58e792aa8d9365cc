namespace DRADALIA.Rom.Db;

/// <summary>Static-text dialog entry (TDB.FH <c>DialogEntity</c>, 24-byte stride).</summary>
public sealed record DialogEntityRecord(ItemId Id, string Name)
{
    public const int Size = 24;

    internal static DialogEntityRecord Read(ref RecordReader r)
    {
        var name = r.Name(22);
        return new DialogEntityRecord(r.Id(), name);
    }
}
