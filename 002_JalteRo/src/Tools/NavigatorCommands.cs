using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>The ZALMEREL NAVIGATOR's commands, and the site and MASTER area that other commands
/// take from the drawing.</summary>
public class NavigatorCommands
{
    /// <summary>Handles (hex) for KJTNAVSELECT, set by the palette or the export window just
    /// before they send it.</summary>
    public static List<string> PendingSelection { get; set; } = [];

    [CommandMethod("KJTNAVIGATOR")]
    public static void Navigator() => CommandScope.Run("Navigator", scope =>
    {
        // The palette lives in the AutoCAD window only.
        if (!PluginEntry.HasUi)
        {
            scope.Write(L.T("KJTNAVIGATOR needs the AutoCAD window.", "KJTNAVIGATOR perlu window AutoCAD."));
            return;
        }
        NavigatorPalette.Toggle();
    });

    [CommandMethod("KJTNAVSELECT", CommandFlags.Redraw)]
    public static void Select() => CommandScope.Run("Navigator select", scope =>
    {
        // Handles resolved in the document active now; erased ones are dropped.
        var ids = NavigatorData.Ids(scope.Document.Database, PendingSelection);
        PendingSelection = [];
        scope.Editor.SetImpliedSelection(ids);
        if (ids.Length == 0) scope.Write(L.T("Those objects are not in the drawing any more.", "Objek itu sudah tidak ada di drawing."));
    });

    [CommandMethod("KJTNAVAREA")]
    public static void Area() => CommandScope.Run("Navigator area", scope =>
    {
        var area = AskArea(scope, L.T("\nMASTER area, saved in the drawing [Boundary/Draw polygon/Whole drawing] <Boundary>: ", "\nArea MASTER, disimpan di drawing [Boundary/Draw polygon/Whole drawing] <Boundary>: "));
        scope.Write(area.Count >= 3
            ? L.T("MASTER area saved in the drawing: the ZALMEREL NAVIGATOR, KJTSUMMARY and KJTBOQ use it.", "Area MASTER disimpan di drawing: ZALMEREL NAVIGATOR, KJTSUMMARY dan KJTBOQ memakainya.")
            : L.T("Whole drawing saved as the MASTER area.", "Seluruh drawing disimpan sebagai area MASTER."));
    });

    [CommandMethod("KJTSITEINFO")]
    public static void SiteInfoCommand() => CommandScope.Run("Site info", scope =>
    {
        if (!PluginEntry.HasUi)
        {
            scope.Write(L.T("KJTSITEINFO needs the AutoCAD window.", "KJTSITEINFO perlu window AutoCAD."));
            return;
        }
        AskSite(scope, false);
    });

    /// <summary>The MASTER area: a boundary polyline, a drawn polygon or the whole drawing (no
    /// points). Saved in the drawing.</summary>
    public static List<XY> AskArea(CommandScope scope, string prompt)
    {
        var ed = scope.Editor;
        var db = scope.Document.Database;
        var res = ed.GetKeywords(new PromptKeywordOptions(prompt, "Boundary Draw Whole") { Keywords = { Default = "Boundary" } });
        CommandScope.Check(res.Status);
        var area = res.StringResult switch
        {
            "Draw" => AreaInput.Polygon(ed),
            "Whole" => [],
            _ => AreaInput.Boundary(ed, db),
        };
        SiteStore.WriteArea(db, area);
        return area;
    }

    /// <summary>The site saved in the drawing. Without one: the window (first time) with a UI,
    /// null when skipped; headless the suggested site, not saved.</summary>
    public static SiteInfo? SiteOrAsk(CommandScope scope)
    {
        var db = scope.Document.Database;
        if (SiteStore.Read(db) is { IsSet: true } site) return site;
        return PluginEntry.HasUi ? AskSite(scope, true) : SiteStore.Suggest(db, scope.Document.Name);
    }

    /// <summary>Keeps a typed slack name on the block (blank removes it); false when the handle
    /// is gone.</summary>
    public static bool NameSlack(Database db, string handle, string name)
    {
        var ids = NavigatorData.Ids(db, [handle]);
        if (ids.Length == 0) return false;
        using var tr = db.TransactionManager.StartTransaction();
        KeptNameStore.Write(tr, db, (Entity)tr.GetObject(ids[0], OpenMode.ForWrite), name);
        tr.Commit();
        return true;
    }

    /// <summary>SiteInfoWindow on the saved or suggested site; Save writes it to the drawing and,
    /// when ticked, the OLT ID into the FDT blocks.</summary>
    private static SiteInfo? AskSite(CommandScope scope, bool firstTime)
    {
        var doc = scope.Document;
        var db = doc.Database;
        var profile = ProfileStore.ForCommand(db);
        var fdts = DwgReader.Read(db, profile, null, ExportMode.DS).Fdts;
        var window = new SiteInfoWindow(SiteStore.Suggest(db, doc.Name), fdts.Select(f => (f.Handle, f.OltId ?? "")).ToList(),
            firstTime, SiteStore.Read(db) is { IsSet: true });
        if (AcApp.ShowModalWindow(window) != true) return null;
        SiteStore.Write(db, window.Result);
        if (window.WriteOltIdToBlocks)
        {
            var written = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in NavigatorData.Ids(db, fdts.Select(f => f.Handle)))
                    if (CadUtil.SetAttribute(tr, (BlockReference)tr.GetObject(id, OpenMode.ForRead), profile.OltIdTag, window.Result.OltId)) written++;
                tr.Commit();
            }
            scope.Write(L.T($"OLT ID {window.Result.OltId} written into {written} FDT block(s).", $"OLT ID {window.Result.OltId} ditulis ke {written} blok FDT."));
        }
        return window.Result;
    }
}
