/*
 * Runs the KJTHPDB command: it reads the DS export of the chosen selection with conversion,
 * reports how many FATs were read, loads the profile's KML preset and the drawing's stored FDT
 * types, then opens the HPDB window. Without the AutoCAD window it only prints a message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Kml;
using JalteRo.Core.Text;
using JalteRo.Export;

namespace JalteRo.Hpdb;

public class HpdbCommands
{
    [CommandMethod("KJTHPDB", CommandFlags.UsePickSet)]
    public static void Hpdb()
    {
        CommandScope.Run("HPDB", scope =>
        {
            // The command ends in a window, so it stops here when there is no UI.
            if (!PluginEntry.HasUi)
            {
                scope.Write(L.T("KJTHPDB needs the AutoCAD window.",
                    "KJTHPDB perlu window AutoCAD."));
                return;
            }

            var selection = ExportService.PromptSelection(scope.Editor,
                L.T("the HPDB", "HPDB"));

            var run = ExportService.Read(scope.Document, ExportMode.DS, null,
                selection, convert: true);
            scope.Write(L.T(
                $"{run.Model.Summary.Counts.GetValueOrDefault("FAT")} FATs read ({run.Scheme} IDs).",
                $"{run.Model.Summary.Counts.GetValueOrDefault("FAT")} FAT terbaca (ID {run.Scheme})."));

            var preset = Presets.Load(run.Profile.KmlPreset);
            // Stored FDT types are keyed by id and resolved against this run's model and the same
            // preset.
            var storedIds = SiteStore.PreAbdValuesOf(scope.Document.Database, scope.Document.Name)
                .FdtTypesById(run.Model, preset);

            // The KML is passed as a lambda, so entities are built and serialized only when the
            // window calls it.
            HpdbWindowHost.ShowFor(null, run.DrawingName, run.DrawingFolder,
                () => KmlWriter.ToXml(
                    KmzExporter.Build(run.Model.Entities, preset, run.DrawingName)),
                storedIds);
        });
    }
}
