namespace DRADALIA.Rom.Rig;

    // Not a 1:1 mapping of N64 struct Note, as the game & company are duplicated per each note.
    public sealed record PakNote(int Index, string Game, string Company, byte[] Name, byte[] Extension, int StartPage, int Pages) {
        public string Label => $"{FontText.Decode(Name)}{(Extension[0] == 0 ? "" : "." + FontText.Decode(Extension))}";
    }
