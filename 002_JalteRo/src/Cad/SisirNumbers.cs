/*
 * Assigns each FDT an integer SIS number in three passes that share one set of numbers already
 * taken, so no number is handed out twice. MTI-style ids keep their own number first. Other FDTs
 * then take the sheet number of the nearest summary layout whose main viewport reaches them,
 * nearest pairs first. Whatever is left uses the trailing number of its id, or the smallest free
 * number.
 */
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Sisir;
using JalteRo.Core.Summary;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// Id laman -&gt; nombor bina FDT, untuk SIS di KOP. Id MTI FDT memakai
/// nombor daripada id itu sendiri. Yang lain diberi nombor helaian KOP yang
/// pandangan utamanya paling dekat dengan bina itu (dalam jangkauan
/// pandangan). Selebihnya memakai nombor di hujung id, atau nombor bebas
/// terkecil jika nombor itu sudah dipakai.
/// </summary>
public static class SisirNumbers
{
    public static Dictionary<string, int> Numbers(Database db, ToolProfile p,
        IReadOnlyList<SisirFdt> fdts, IReadOnlyList<FdtBlock> blocks)
    {
        // Keyed by the shown FDT id; the numbers set mirrors the values so passes can test for a
        // taken number quickly.
        Dictionary<string, int> result = [];
        HashSet<int> numbers = [];
        // Maps a shown id to the id of the first block showing it (case-insensitive), falling back
        // to the shown id itself.
        string OwnId(string id) =>
            blocks.FirstOrDefault(b => b.ShownId.Equals(id,
                StringComparison.OrdinalIgnoreCase))?.Id ?? id;
        foreach (SisirFdt f in
            fdts.Where(f => IdParser.IsMtiFdtId(OwnId(f.Id))))
        {
            int n = IdNumber(OwnId(f.Id));
            // A repeated MTI number is skipped here, so the later FDT goes on to the sheet or
            // fallback pass.
            if (n > 0 && numbers.Add(n))
            {
                result[f.Id] = n;
            }
        }

        // Each FDT is located by its own point plus every block that shows its id, and the nearest
        // of these points is used for distance.
        Dictionary<string, List<XY>> points = fdts.ToDictionary(f => f.Id,
            f => blocks.Where(b => b.ShownId.Equals(f.Id,
                StringComparison.OrdinalIgnoreCase))
            .Select(b => b.Point).Append(f.Point).ToList());
        using (OpenCloseTransaction tr = db.TransactionManager
            .StartOpenCloseTransaction())
        {
            DBDictionary pages = (DBDictionary)tr.GetObject(
                db.LayoutDictionaryId, OpenMode.ForRead);
            List<(int Sisir, Autodesk.AutoCAD.Geometry.Point3d Center, double Reach
                )> pageSeats = [];
            foreach (DBDictionaryEntry e in pages)
            {
                (int N, bool)? sheet = Kop.SheetNumber(e.Key, p.SummaryLayout);
                // Layouts that are not summary sheets, or whose number is already taken, cannot
                // receive FDTs.
                if (sheet is null || numbers.Contains(sheet.Value.N))
                {
                    continue;
                }

                Layout layout = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
                Viewport? vp = KopLayout.MainViewport(tr,
                    layout.BlockTableRecordId, OpenMode.ForRead);
                if (vp is null)
                {
                    continue;
                }

                // The model-space half-diagonal of the view, from view height and the viewport's
                // aspect ratio. For example, ViewHeight 100 with a 200 by 100 viewport gives
                // halves 50 and 100, so reach is about 111.8. The 1e-9 floor avoids dividing by
                // zero height.
                double halfHeight = vp.ViewHeight / 2, halfWidth =
                    vp.ViewHeight * vp.Width / Math.Max(vp.Height, 1e-9) / 2;
                pageSeats.Add(
                (
                    sheet.Value.N,
                    KopLayout.ViewCenterWorld(vp),
                    Math.Sqrt(halfHeight * halfHeight
                        + halfWidth * halfWidth)
                ));
            }

            // Every sheet and unassigned FDT pair within reach is sorted by ascending distance, so
            // the closest pairs are matched first.
            foreach ((int Sisir, string Id, double Dist, double Reach) in
                pageSeats.SelectMany(l => fdts.Where(f => !result.ContainsKey(f.Id))
                    .Select(f => (l.Sisir, f.Id,
                        Dist: points[f.Id].Min(q => Math.Sqrt(Square(q.X - l.Center.X)
                            + Square(q.Y - l.Center.Y))),
                        l.Reach)))
                .Where(x => x.Dist <= x.Reach).OrderBy(x => x.Dist))
            {
                // Greedy matching: an FDT takes only its first (closest) sheet, and a sheet number
                // goes to only one FDT.
                if (!result.ContainsKey(Id) && numbers.Add(Sisir))
                {
                    result[Id] = Sisir;
                }
            }
        }

        foreach (SisirFdt f in
            fdts.Where(f => !result.ContainsKey(f.Id)))
        {
            int n = IdNumber(OwnId(f.Id));
            // If the id's number is missing or taken, the smallest free positive number is used;
            // with 1, 2 and 4 taken this gives 3.
            if (n <= 0 || numbers.Contains(n))
            {
                n = 1;
                for (; numbers.Contains(n); n++)
                {
                }
            }

            result[f.Id] = n;
            numbers.Add(n);
        }

        return result;
    }

    internal static double Square(double v) => v * v;

    /// <summary>
    /// Non-MTI ids use the digits at the end, ignoring trailing spaces, so "FDT 12 " gives 12. No
    /// digits, or too many to fit in an int, give 0.
    /// </summary>
    public static int IdNumber(string id) =>
        IdParser.IsMtiFdtId(id) ? IdParser.ParseFdtNumber(id, IdScheme.Mti)
        : int.TryParse(System.Text.RegularExpressions.Regex.Match(id,
            @"(\d+)\s*$").Groups[1].Value, out int n) ? n : 0;
}
