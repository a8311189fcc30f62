/*
 * Runs the ABD annotation command on a selected MASTER design. It reads the selection, stops if
 * DesignCopies.Detect reports copies among the FATs, and keeps one FDT entity per FDT number. If
 * another FDT block with the same shown ID lies farther than CopyMinDistance away, an ABD copy is
 * taken to exist and their offset becomes the shift. Otherwise AbdCopy makes a new copy shifted
 * along X and it is finished. Measurements, SLD sheets and diagrams are then filled, with one
 * ReplaceChoice shared by the last two steps.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Export;

namespace JalteRo.Tools;

public partial class AnnotateCommands
{
    /// <summary>
    /// Because this is a class, the single instance passed to both AbdSldSheets and AbdDiagrams
    /// lets a Replace value set in one be seen in the other.
    /// </summary>
    private sealed class ReplaceChoice
    {
        public bool? Replace;
    }

    /// <summary>
    /// Pairs an MText with its width and height; Place sets the location at z = 0 and returns the
    /// same MText.
    /// </summary>
    private sealed class SizedText
    {
        public required MText Text { get; init; }
        public double W { get; init; }
        public double H { get; init; }

        public MText Place(double x, double y)
        {
            Text.Location = new Point3d(x, y, 0);
            return Text;
        }
    }

    /// <summary>Copy the selected MASTER design once as the ABD copy (or reuse an
    /// existing copy), then fill measurements, SLD sheets and diagrams.</summary>
    static void AbdAnnotate(CommandScope scope)
    {
        var doc = scope.Document;
        var db = doc.Database;
        var ids = ExportService.PromptSelection(scope.Editor, L.T("the MASTER design", "desain MASTER"));
        var run = ExportService.Read(doc, ExportMode.DS, null, ids, false);
        var profile = run.Profile;

        var copies = DesignCopies.Detect(run.Data.Fats);
        if (copies.HasValue)
        {
            scope.Write(DesignCopies.Message(copies.Value, "FAT IDs")
                        + L.T(" - select the MASTER only.", " - pilih MASTER saja."));
            return;
        }

        var model = run.Model;
        // Grouping keeps only the first entity for each FDT number, and the list is ordered by
        // ascending number.
        var fdts = model.Entities
            .Where(e => e.Type == "FDT" && e.FdtNum.HasValue && e.Point.HasValue)
            .GroupBy(e => e.FdtNum!.Value)
            .Select(g => g.First())
            .OrderBy(e => e.FdtNum)
            .ToList();
        if (fdts.Count == 0)
        {
            scope.Write(L.T("No FDT block in the selection - select the MASTER design.",
                            "Tidak ada blok FDT di pilihan - pilih desain MASTER."));
            return;
        }

        var blocks = DwgReader.Read(db, profile, null, ExportMode.DS).Fdts;
        Vector3d? shift = null;
        foreach (var f in fdts)
        {
            var at = f.Point!.Value;
            // The distance test skips the block at the FDT's own position, and the nearest
            // remaining match is chosen.
            var twin = blocks
                .Where(x => x.ShownId.Trim() == f.Text.Trim() && Planar.Distance(x.Point, at) > CopyMinDistance)
                .MinBy(x => Planar.Distance(x.Point, at));
            if (twin is null) continue;

            // Only the first FDT that has a twin sets the shift; for example, an FDT at (100,50)
            // with its twin at (400,50) gives (300,0,0).
            shift ??= new Vector3d(twin.Point.X - at.X, twin.Point.Y - at.Y, 0);
            var apart = Planar.Distance(twin.Point, at);
            scope.Write(L.T($"FDT {f.Text} is on two FDT blocks {apart:0} m apart - the ABD copy is already there, ",
                            $"FDT {f.Text} ada di dua blok FDT berjarak {apart:0} m - salinan ABD sudah ada, ")
                        + L.T("not copied again (want a new copy? delete the old one first).",
                              "tidak disalin lagi (mau salinan baru? hapus yang lama dulu)."));
        }

        if (!shift.HasValue)
        {
            var copy = AbdCopy(db, profile, model);
            if (copy.Count == 0)
            {
                scope.Write(L.T("Nothing to copy in the selection.", "Tidak ada yang disalin di pilihan."));
                return;
            }
            shift = new Vector3d(copy.Shift, 0, 0);
            scope.Write(L.T(
                $"ABD copy: {copy.Count} object(s) copied {copy.Shift:0} m to the right, like the APD annotation (DENAH, homepass, FAT AREA; no ARROW), {copy.Trimmed} DENAH line(s) trimmed at the outline.",
                $"Salinan ABD: {copy.Count} objek disalin {copy.Shift:0} m ke kanan, seperti anotasi APD (DENAH, homepass, FAT AREA; tanpa ARROW), {copy.Trimmed} garis DENAH dipotong di garis batas."));
            scope.Write(copy.Fitted);
            // FinishCopy runs before EraseOutline because both use copy.Outline.
            if (!copy.HasInfo) FinishCopy(scope, profile, copy.Outline);
            EraseOutline(db, copy.Outline);
            if (!copy.HasDims)
            {
                // Dimensions are added to the copy's lines only when the MASTER had none.
                int added = Dimension(db, copy.Lines);
                scope.Write(L.T($"The MASTER has no span dimensions - {added} added in the copy.",
                                $"MASTER tidak punya dimensi bentang - {added} ditambahkan di salinan."));
            }
        }

        FillMeasurements(scope, profile, model, fdts);
        var choice = new ReplaceChoice();
        AbdSldSheets(scope, profile, model, fdts, shift.Value, choice);
        AbdDiagrams(scope, profile, run, choice);
    }
}
