using DRADALIA.Rom.Borg;

namespace DRADALIA.Rom.Import;

/// <summary>A ROM named where the kind of failure says what to fix: a wrong file and a wrong version are not the same dead end.</summary>
public static class ImportableRom
{
    public static RomImage Open(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Choose a ROM to import.");
        if (!File.Exists(path))
            throw new FileNotFoundException($"There's no file at {path}.", path);
        RomImage rom;
        try
        {
            rom = RomImage.Load(path);
        }
        catch (UnsupportedRomException exception)
        {
            throw new InvalidDataException(
                $"This N64 ROM (\"{exception.Header.Name.Trim()}\") isn't a ROM of Aidyn Chronicles: The First Mage that DRADALIA knows. " +
                $"Its SHA-1 is {exception.Sha1}; NA 1.0's is {RomVersions.Na10.Sha1}.", exception);
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException("This file isn't an N64 ROM. (" + exception.Message + ")", exception);
        }
        // Only the North American 1.0 ROM is imported.
        if (rom.Version.Id != RomVersions.Na10.Id)
            throw new InvalidDataException($"This is the {rom.Version.Name} ROM. A North American 1.0 ROM is required.");
        return rom;
    }
}
