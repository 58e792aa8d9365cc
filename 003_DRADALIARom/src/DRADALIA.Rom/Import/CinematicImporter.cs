/*
 * Builds the cinematic and credits plugin records from the ROM and writes them as two JSON files.
 * Each cinematic gets one shot per scene entry, with its animation parsed from the archive and its
 * title and captions taken from the game DB.
 */
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

/// <summary>The cut scenes and the credits.</summary>
internal static class CinematicImporter
{
   /// <summary>Writes the plugin records.</summary>
   public static void Import(ImportContext ctx)
   {
      ctx.Report("Cinematics");
      ctx.WriteRecords("cinematics.json", BuildCinematics(ctx.Rom, ctx.Archive, ctx.Db));
      ctx.WriteRecords<List<CreditsRecord>>("credits.json", [BuildCredits(CreditsTable.Read(ctx.Rom), ctx.Db)]);
   }

   private static List<CinematicRecord> BuildCinematics(RomImage rom, BorgArchive archive, GameDb db)
   {
      // ToDictionary throws if two titles share a flag.
      Dictionary<ushort, string> titles = db.CinematicTitles.ToDictionary(t => t.Flag, t => t.Text.Trim());
      return Cinematics.Read(rom).Select((c, i) =>
      {
         // The ID is the cinematic's position in the ROM table; a done flag with no title leaves
         // the title null.
         RecordId id = RecordId.Decimal("cinematic", i);
         string title = titles.GetValueOrDefault(c.DoneFlag);
         List<CinematicShot> shots = [];
         shots.AddRange(c.Scenes.Select((s, shot) =>
         {
            Borg6Animation animation = Borg6Animation.Parse(archive.Read(s.Animation));
            RecordId scene = RecordId.Hex("scene", animation.Scene);
            RecordId anim = RecordId.Hex("animation", s.Animation);
            int length = animation.Length;
            RecordId sequence = RecordId.Hex("sequence", s.Audio);
            float near = s.Near, far = s.Far;
            // Caption and fade times are doubled, so a caption from 15 to 40 becomes 30 to 80.
            IReadOnlyList<CinematicCaption> captions = s.Captions is { } page
               ? [.. db.Captions[page].Select(t => new CinematicCaption(t.Start * 2, t.End * 2, t.Text))]
               : [];
            List<CinematicFade> fades = [];
            // Fades are matched to shots by index, and a fade with no matching shot is dropped.
            fades.AddRange(c.Fades.Where(f => f.Scene == shot)
               .Select(f => new CinematicFade(f.Color, f.Start * 2, f.Length * 2, f.Hold * 2)));
            return new CinematicShot(scene, anim, length, sequence, near, far, captions, fades);
         }));
         return new CinematicRecord(id, title, shots, DbRecordIds.Flag(c.DoneFlag), 4f / 3f);
      }).ToList();
   }

   /// <summary>The credits, cut into cards.</summary>
   internal static CreditsRecord BuildCredits(CreditsTable table, GameDb db)
   {
      List<string> lines = db.Strings[RomStringTable.Credits].Select(DialogueText.Unescape).ToList();
      List<int> starts = [.. table.Starts, lines.Count - 1];
      RecordId id = RecordId.Decimal("credits", 0);
      List<CreditsCard> cards = [];
      cards.AddRange(starts.Zip(starts.Skip(1), (from, to) => new CreditsCard(lines[from],
         lines.Slice(from + 1, to - from - 1))));
      return new CreditsRecord(id, cards, table.Shown, lines[^1]);
   }
}
