using System.Text;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// A Controller Pak's 32 KiB, as an emulator keeps it: 128 pages of 256 bytes. Page 1 is the
/// index of which page follows which (page 2 its copy), pages 3 and 4 the sixteen notes, and
/// pages 5 on hold the notes' data.
/// </summary>
public sealed class ControllerPak
{
    public const int Size = 0x8000;
    private const int PageSize = 0x100;
    private const int Pages = Size / PageSize;
    private const int FirstDataPage = 5;
    private const int NoteTable = 3 * PageSize;
    private const int NoteSize = 32;
    private const int NoteCount = 16;
    private const byte LastPage = 0x01;
    private const byte FreePage = 0x03;
    private const byte InUse = 0x02;

    private readonly byte[] _image;

    public ControllerPak(byte[] image)
    {
        if (image.Length != Size)
            throw new InvalidDataException($"A Controller Pak is 0x{Size:X} bytes, not 0x{image.Length:X}.");
        _image = image;
    }

    /// <summary>The pak's bytes, with every note written so far.</summary>
    public byte[] Image => _image;

    /// <summary>The notes in use, in the order of the note table.</summary>
    public IReadOnlyList<PakNote> Notes => Enumerable.Range(0, NoteCount).Select(ReadEntry).OfType<PakNote>().ToList();

    private PakNote? ReadEntry(int index)
    {
        var entry = _image.AsSpan(NoteTable + index * NoteSize, NoteSize);
        int start = entry[7];
        if ((entry[8] & InUse) == 0 || entry[6] != 0 || start is < FirstDataPage or >= Pages) return null;
        return new PakNote(index, Encoding.ASCII.GetString(entry[..4]), Encoding.ASCII.GetString(entry[4..6]),
            entry[16..32].ToArray(), entry[12..16].ToArray(), start, Chain(start).Count);
    }

    /// <summary>The pages a note's data runs through, from the index.</summary>
    private List<int> Chain(int start)
    {
        var pages = new List<int>();
        for (int page = start; ; page = _image[PageSize + page * 2 + 1])
        {
            if (page is < FirstDataPage or >= Pages || pages.Contains(page))
                throw new InvalidDataException($"The Controller Pak's index runs from page {start} to page {page}, which holds no data.");
            pages.Add(page);
            if (_image[PageSize + page * 2 + 1] == LastPage) return pages;
        }
    }

    public byte[] ReadNote(PakNote note) =>
        Chain(note.StartPage).SelectMany(page => _image.Skip(page * PageSize).Take(PageSize)).ToArray();

    /// <summary>Writes a note, in place of the one of the same game, company, name and extension when there is one.</summary>
    public void WriteNote(string game, string company, byte[] name, byte[] extension, byte[] data)
    {
        var old = Notes.FirstOrDefault(n => n.Game == game && n.Company == company
            && n.Name.AsSpan().SequenceEqual(name) && n.Extension.AsSpan().SequenceEqual(extension));
        var freed = old == null ? [] : Chain(old.StartPage);
        int index = old?.Index ?? Enumerable.Range(0, NoteCount).FirstOrDefault(i => ReadEntry(i) == null, -1);
        if (index < 0) throw new IOException("The Controller Pak's sixteen notes are all in use.");

        int needed = Math.Max(1, (data.Length + PageSize - 1) / PageSize);
        var pages = Enumerable.Range(FirstDataPage, Pages - FirstDataPage)
            .Where(p => freed.Contains(p) || _image[PageSize + p * 2 + 1] == FreePage).Take(needed).ToList();
        if (pages.Count < needed)
            throw new IOException($"The note needs {needed} pages; the Controller Pak has {pages.Count} free.");

        foreach (int page in freed) SetNext(page, FreePage);
        for (int i = 0; i < pages.Count; i++)
        {
            SetNext(pages[i], i + 1 < pages.Count ? (byte)pages[i + 1] : LastPage);
            var target = _image.AsSpan(pages[i] * PageSize, PageSize);
            target.Clear();
            data.AsSpan(i * PageSize, Math.Min(PageSize, data.Length - i * PageSize)).CopyTo(target);
        }
        byte sum = 0;
        for (int at = FirstDataPage * 2; at < PageSize; at++) sum += _image[PageSize + at];
        _image[PageSize + 1] = sum;
        _image.AsSpan(PageSize, PageSize).CopyTo(_image.AsSpan(2 * PageSize));

        var entry = _image.AsSpan(NoteTable + index * NoteSize, NoteSize);
        entry.Clear();
        Encoding.ASCII.GetBytes(game).CopyTo(entry);
        Encoding.ASCII.GetBytes(company).CopyTo(entry[4..]);
        entry[7] = (byte)pages[0];
        entry[8] = InUse;
        extension.CopyTo(entry[12..]);
        name.CopyTo(entry[16..]);
    }

    private void SetNext(int page, byte next)
    {
        _image[PageSize + page * 2] = 0;
        _image[PageSize + page * 2 + 1] = next;
    }
}
