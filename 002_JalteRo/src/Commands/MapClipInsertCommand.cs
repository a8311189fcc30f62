using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Geo;
using JalteRo.Licensing;
using JalteRo.Map;
using JalteRo.Settings;

namespace JalteRo.Commands;

public class MapClipInsertCommand
{
    /// <summary>
    /// This is the pixel margin passed to TileMath.Window around the boundary's Mercator extent.
    /// </summary>
    private const int MarginPixels = 16;

    // A job farther apart than this is almost certainly in the wrong units or the wrong coordinate
    // system, not a project this big.
    private const double MaxSpanMeters = 100_000;

    /// <summary>MAPCLIPINSERT — overlay map of the boundary, cropped to it.</summary>
    [CommandMethod("MAPCLIPINSERT")]
    public static void MapClipInsert() => RunCommand("MAPCLIPINSERT", Insert);

    /// <summary>
    /// MAPREFRESH — re-download the map of a previously inserted overlay at the CURRENT map type and
    /// replace it, keeping its place, boundary and opacity. Switch the map type on the ribbon first.
    /// </summary>
    [CommandMethod("MAPREFRESH", CommandFlags.UsePickSet)]
    public static void MapRefresh() => RunCommand("MAPREFRESH", Refresh);

    /// <summary>Shared wrapper: resolve the document, guard the license, run, and handle errors/cancel.</summary>
    private static void RunCommand(string name, Action<Document, Run> body)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        if (!LicenseHost.Allow(ed)) return; // ribbon button is gated; this covers typing the command

        var run = new Run();
        try { body(doc, run); }
        catch (OperationCanceledException) { ed.WriteMessage(L.T($"\n{name} cancelled. No image inserted.", $"\n{name} dibatalkan. Tidak ada gambar dipasang.")); }
        catch (System.Exception ex) { ed.WriteMessage(L.T($"\n{name} failed: {ex.Message}", $"\n{name} gagal: {ex.Message}")); }

        // A file written but never referenced by a drawing is just waste on disk.
        if (!run.Inserted && run.ImagePath != null) ImageBuilder.TryDelete(run.ImagePath);
    }

    /// <summary>
    /// This state is shared between the command body and the file cleanup in RunCommand.
    /// </summary>
    private sealed class Run { public string? ImagePath; public bool Inserted; }

    // ---------------------------------------------------------------- insert

    private static void Insert(Document doc, Run run)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var settings = MapSettings.Current;

        // The boundary: an existing closed shape or one drawn here. This is what the image is cut to.
        var boundary = BoundaryInput.Acquire(ed, db);
        if (boundary is null) { ed.WriteMessage(L.T("\nNo boundary selected. Command cancelled.", "\nTidak ada batas dipilih. Perintah dibatalkan.")); return; }

        // The map can only be placed in a drawing that has a coordinate system; ask for one if it is missing.
        if (DrawingGeo.GetGeoId(db).IsNull)
        {
            ed.WriteMessage(L.T("\nThis drawing has no coordinate system yet.", "\nDrawing ini belum punya sistem koordinat."));
            var center0 = boundary.Centroid();
            var code = MapSettingsCommands.Ask(ed, settings.LastCoordinateSystem, center0, PluginEntry.HasUi);
            if (code is null) { ed.WriteMessage(L.T("\nNo coordinate system chosen. Command cancelled.", "\nTidak ada sistem koordinat dipilih. Perintah dibatalkan.")); return; }
            // The drawing had no coordinate system, so Apply reports it as newly set.
            MapSettingsCommands.Apply(ed, db, code, center0, hadPrevious: false);
        }

        // Zoom choice is per insert: pick it per job. Auto zoom fits this job's size and quality target.
        var tileSource = settings.ActiveSource;
        var zoomChoice = PromptZoom(ed, settings, tileSource);
        // Null means the zoom prompt was escaped.
        if (zoomChoice is null) throw new OperationCanceledException();

        // If the user drew the boundary (not inserted), it is a throwaway guide. Erase it after the image is
        // built, unless they asked to keep it. Never erase an existing object they picked.
        var drawn = boundary.Drawn ? boundary.Id : ObjectId.Null;
        // A null replace id means a new insert rather than a replacement.
        var imageId = Generate(doc, run, boundary.Points, zoomChoice.Value, drawn, ObjectId.Null);
        MapAdjustCommand.LastInserted = imageId; // MAPADJUST re-opens this right after inserting
        if (PluginEntry.HasUi && settings.AdjustAfterInsert)
        {
            ed.WriteMessage(L.T("\nFine-tune fade / brightness / contrast in the Adjust window (MAPADJUST reopens it later).", "\nAtur pudar / kecerahan / kontras di window Atur peta (MAPADJUST membukanya lagi nanti)."));
            MapAdjustCommand.AdjustWithDialog(doc, new[] { imageId });
        }
    }

    // ---------------------------------------------------------------- refresh

    /// <summary>
    /// Re-download an inserted overlay's map at the current map type and replace it in place: the old
    /// image disappears, its boundary stays, and the settings are inherited (opacity, underlay, fade).
    /// </summary>
    private static void Refresh(Document doc, Run run)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var settings = MapSettings.Current;

        // Unlike MAPCLIPINSERT, this does not offer to set a coordinate system. The clip rings are
        // read through the existing one.
        if (DrawingGeo.GetGeoId(db).IsNull)
        {
            ed.WriteMessage(L.T("\nThis drawing has no coordinate system. Run MAPCOORDSYS first.", "\nDrawing ini belum punya sistem koordinat. Jalankan MAPCOORDSYS dulu."));
            return;
        }

        var picked = MapAdjustCommand.SelectImages(ed, db, L.T("refresh", "diperbarui"));
        if (picked.Count == 0) return;

        // The first picked image's map type and zoom, shown next to the new type so the switch is plainly seen.
        int? currentZoom = null;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Only the first picked image is read for the prompt. A missing tag leaves currentZoom
            // null, and the prompt then shows no current level.
            var tag = RasterInserter.ReadTag((Entity)tr.GetObject(picked[0], OpenMode.ForRead));
            if (tag != null) { currentZoom = tag.Value.Zoom; ed.WriteMessage(L.T($"\nCurrent map: {tag.Value.Source} z{tag.Value.Zoom}. New map: {settings.ActiveSource.Name} (change Map type on the ribbon).", $"\nPeta sekarang: {tag.Value.Source} z{tag.Value.Zoom}. Peta baru: {settings.ActiveSource.Name} (ubah jenis Peta di ribbon).")); }
        }

        var zoomChoice = PromptZoom(ed, settings, settings.ActiveSource, currentZoom);
        if (zoomChoice is null) throw new OperationCanceledException();

        foreach (var imageId in picked)
        {
            // Re-read each image's clip boundary, in model coordinates.
            List<Point3d> ring;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                ring = RasterInserter.ClipRingInModel((RasterImage)tr.GetObject(imageId, OpenMode.ForRead));
            }

            // Reset before each image so the cleanup in RunCommand only ever deletes the file of
            // the image still in progress. Files of images already refreshed stay on disk because
            // their Inserted flag was true when the next one started.
            run.ImagePath = null; run.Inserted = false;
            // Each pass overwrites LastInserted, so after the loop it holds the replacement for
            // the last picked image.
            MapAdjustCommand.LastInserted = Generate(doc, run, ring, zoomChoice.Value, Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, imageId);
        }
    }

    // ---------------------------------------------------------------- the one transaction

    /// <summary>
    /// Everything after zoom is chosen: estimate, download, stitch and write the file, then insert
    /// the image. Split out of <see cref="Insert"/> so MAPCLIPINSERT and MAPREFRESH share it exactly.
    /// </summary>
    private static ObjectId Generate(
        Document doc, Run run, IReadOnlyList<Point3d> ring, ZoomChoice zoomChoice, ObjectId drawnBoundary, ObjectId replace)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var settings = MapSettings.Current;
        var tileSource = settings.ActiveSource;

        // ---- Boundary in Web Mercator ------------------------------------------------------
        List<Point2d> pts; int zoom;
        double boundLat;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var geo = DrawingGeo.Open(tr, db);
            var lonlat = ring.Select(p => geo.TransformToLonLatAlt(p)).ToList();
            var boundLon = lonlat.Average(p => p.X);        // centre of the boundary, for the log
            boundLat = lonlat.Average(p => p.Y);
            ed.WriteMessage(L.T($"\nCoordinate system: {DrawingGeo.ToCode(geo.CoordinateSystem)}. Boundary centre: lat {boundLat:F5}, lon {boundLon:F5}.", $"\nSistem koordinat: {DrawingGeo.ToCode(geo.CoordinateSystem)}. Tengah batas: lat {boundLat:F5}, lon {boundLon:F5}."));

            // A wrong coordinate system puts the boundary off the map; say how to fix it.
            if (lonlat.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y) || Math.Abs(p.Y) > 85))
                throw new InvalidOperationException(L.T("the boundary falls outside the map area. The drawing's coordinate system is probably wrong: run MAPCOORDSYS.", "batas berada di luar area peta. Sistem koordinat drawing mungkin salah: jalankan MAPCOORDSYS."));

            pts = lonlat.Select(DrawingGeo.LonLatToMercator).ToList();
        }
        var min = new Point2d(pts.Min(p => p.X), pts.Min(p => p.Y));
        var max = new Point2d(pts.Max(p => p.X), pts.Max(p => p.Y));
        // Web Mercator stretches distances by 1/cos(latitude), so the extent is scaled back to
        // ground meters. For example, at latitude 60 a 200,000 m Mercator span times 0.5 gives
        // 100,000 m on the ground.
        var spanMeters = Math.Max(max.X - min.X, max.Y - min.Y) * Math.Cos(boundLat * Math.PI / 180);

        if (spanMeters > MaxSpanMeters)
            throw new InvalidOperationException(L.T($"the boundary spans about {spanMeters / 1000.0:F0} km. Check the drawing's coordinate system (MAPCOORDSYS) and units (meters).", $"batas membentang sekitar {spanMeters / 1000.0:F0} km. Cek sistem koordinat drawing (MAPCOORDSYS) dan satuannya (meter)."));

        // ---- Plan ---------------------------------------------------------------------------
        // Auto zoom: pick the level per job from the site's size and the requested picture quality.
        zoom = zoomChoice.Auto
            ? TileMath.ChooseAutoZoom(min, max, boundLat, tileSource.MaxZoom, settings.AutoTargetMetersPerPixel, settings.AutoTileBudget)
            : Math.Min(zoomChoice.Fixed, tileSource.MaxZoom);
        if (zoomChoice.Auto) ed.WriteMessage(L.T($"\nAuto zoom: z{zoom} (target {settings.AutoTargetMetersPerPixel} m/px, max {settings.AutoTileBudget} tiles).", $"\nZoom auto: z{zoom} (target {settings.AutoTargetMetersPerPixel} m/px, maks {settings.AutoTileBudget} tile)."));

        var window = TileMath.Window(min, max, zoom, MarginPixels);
        // Applies to fixed zoom as well as Auto, so a high typed zoom on a large site fails here
        // before anything is downloaded.
        if (window.TileCount > settings.MaxTiles)
            throw new InvalidOperationException(L.T($"this area needs {window.TileCount} tiles at zoom {zoom} (limit {settings.MaxTiles}). Use a lower zoom or Auto.", $"area ini perlu {window.TileCount} tile pada zoom {zoom} (batas {settings.MaxTiles}). Pakai zoom lebih rendah atau Auto."));

        var tiles = TileService.PlanTiles(window, tileSource, settings);
        var missing = tiles.Where(t => !t.Cached).ToList();
        var mpp = TileMath.MetersPerPixel(boundLat, zoom);
        ed.WriteMessage(L.T($"\n{tileSource.Name} z{zoom}: {tiles.Count} tiles ({tiles.Count - missing.Count} cached, {missing.Count} to download), ", $"\n{tileSource.Name} z{zoom}: {tiles.Count} tile ({tiles.Count - missing.Count} dari cache, {missing.Count} di-download), ") +
                       $"{window.Width}x{window.Height} px, ~{ImageBuilder.EstimateBytes(window, settings) / 1048576.0:F1} MB, {mpp:F2} m/px.");

        // Asked after the estimate is printed, so the user sees tile count and size before
        // anything is downloaded.
        if (settings.ConfirmBeforeDownload && !Confirm(ed)) throw new OperationCanceledException();
        if (missing.Count > 0) Download(ed, missing, tileSource, settings);

        // Re-checked after Download. A tile that is still not Cached here is counted as failed.
        var failed = tiles.Where(t => !t.Cached).ToList();
        if (failed.Count == tiles.Count)
            throw new InvalidOperationException(L.T($"network error: could not download any tile from {TileService.HostOf(tileSource.UrlTemplate)} ({failed[0].Error}).", $"error jaringan: tidak ada tile yang bisa di-download dari {TileService.HostOf(tileSource.UrlTemplate)} ({failed[0].Error})."));
        if (failed.Count > 0)
        {
            if (settings.AbortOnMissingTile)
                throw new InvalidOperationException(L.T($"{failed.Count} tile(s) could not be downloaded ({failed[0].Error}).", $"{failed.Count} tile tidak bisa di-download ({failed[0].Error})."));
            ed.WriteMessage(L.T($"\nWarning: {failed.Count} tile(s) could not be downloaded ({failed[0].Error}); they are shown grey.", $"\nPeringatan: {failed.Count} tile tidak bisa di-download ({failed[0].Error}); ditampilkan abu-abu."));
        }

        // ---- Stitch + save (outside any lock) -----------------------------------------------
        var drawingDir = doc.IsNamedDrawing ? Path.GetDirectoryName(doc.Name) : null;
        run.ImagePath = OutputPath(ed, doc, settings, tileSource, zoom);
        ed.WriteMessage(L.T($"\nStitching {tiles.Count} tiles into {Path.GetFileName(run.ImagePath)}...", $"\nMenggabungkan {tiles.Count} tile menjadi {Path.GetFileName(run.ImagePath)}..."));
        // Stitching and saving run before the write transaction opens, so the drawing is not held
        // open during the slow part.
        ImageBuilder.BuildAndSave(window, tiles, settings, run.ImagePath);

        ObjectId imageId;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var geo = DrawingGeo.Open(tr, db);
            // The image lies flat at the elevation of the first boundary point.
            var elevation = ring[0].Z;
            Point3d ToWorld(double px, double py)
            {
                var ll = DrawingGeo.MercatorToLonLat(TileMath.PixelToMercator(new Point2d(px, py), zoom));
                var pIso = geo.TransformFromLonLatAlt(ll);
                return new Point3d(pIso.X, pIso.Y, elevation);
            }

            // Pixel rows grow downward, so the bottom edge is Top + Height. These three corners
            // fix the image's origin and its U and V directions.
            var uvBottomLeft = ToWorld(window.Left, window.Top + window.Height);                 // px down is south
            var uvBottomRight = ToWorld(window.Left + window.Width, window.Top + window.Height);
            var uvTopLeft = ToWorld(window.Left, window.Top);

            imageId = RasterInserter.Insert(tr, db, run.ImagePath, drawingDir, uvBottomLeft, uvBottomRight, uvTopLeft, ring, settings);

            // The tag, the insert and the replacement of the old image share one transaction,
            // so they are committed together or not at all.
            var img = (RasterImage)tr.GetObject(imageId, OpenMode.ForWrite);
            RasterInserter.WriteTag(tr, db, img, tileSource.Name, zoom);
            // Done in the same transaction as the insert, so the old image goes only if the new
            // one is committed.
            if (!replace.IsNull) RasterInserter.ReplaceImage(tr, db, replace, img);

            // Either keep the user's boundary as a layer, or erase it. Never for a boundary they inserted.
            if (!drawnBoundary.IsNull)
            {
                var guide = (Entity)tr.GetObject(drawnBoundary, OpenMode.ForWrite);
                if (settings.KeepDrawnBoundary) guide.LayerId = RasterInserter.EnsureLayer(tr, db, settings.BoundaryLayer, 2);
                else                            guide.Erase();
            }
            tr.Commit();
            // Set only after Commit. If anything throws inside the transaction, it rolls back on
            // dispose, Inserted stays false, and the written image file is deleted.
            run.Inserted = true;
        }

        ed.WriteMessage(replace.IsNull
            ? L.T($"\nInserted {tileSource.Name} z{zoom} ({tiles.Count} tiles, {mpp:F2} m/px), clipped to boundary -> {run.ImagePath}", $"\n{tileSource.Name} z{zoom} dipasang ({tiles.Count} tile, {mpp:F2} m/px), dipotong sesuai batas -> {run.ImagePath}")
            : L.T($"\nRefreshed map: {tileSource.Name} z{zoom} ({tiles.Count} tiles, {mpp:F2} m/px) -> {run.ImagePath}", $"\nPeta diperbarui: {tileSource.Name} z{zoom} ({tiles.Count} tile, {mpp:F2} m/px) -> {run.ImagePath}"));
        return imageId; // handed to Adjust by the caller when this was a first-time insert, not a refresh
    }

    // ---------------------------------------------------------------- zoom

    /// <summary>
    /// The zoom to use for the whole command: either <c>Auto</c> (a level chosen from the site's size and
    /// the quality target, per job) or a fixed level.
    /// </summary>
    private readonly record struct ZoomChoice(bool Auto, int Fixed);

    private static ZoomChoice? PromptZoom(Editor ed, MapSettings s, TileSource source, int? currentZoom = null)
    {
        // The saved zoom may belong to a source with a lower maximum. It is capped so the default
        // stays inside UpperLimit.
        var def = Math.Min(s.Zoom, source.MaxZoom);
        var startAuto = s.ZoomMode == ZoomMode.Auto;

        var zoomMsg = currentZoom is null
            ? L.T("Zoom level", "Level zoom")
            : L.T($"New zoom level (current {currentZoom})", $"Level zoom baru (sekarang {currentZoom})");

        var opts = new PromptIntegerOptions($"\n{zoomMsg} (1-{source.MaxZoom}) or [Auto]", "Auto")
        {
            AllowNone = true,        // Enter takes the default: Auto or the saved zoom
            LowerLimit = 1,
            UpperLimit = source.MaxZoom
        };
        if (startAuto) opts.Keywords.Default = "Auto";
        else { opts.DefaultValue = def; opts.UseDefaultValue = true; }

        var r = ed.GetInteger(opts);
        // The only keyword is Auto. Enter gives None, which means Auto only when Auto is the
        // default.
        if (r.Status == PromptStatus.Keyword || (r.Status == PromptStatus.None && startAuto))
            return new ZoomChoice(true, 0);
        if (r.Status == PromptStatus.None) return new ZoomChoice(false, def);
        // ESC or any other status returns null, and every caller turns that into a cancel.
        if (r.Status != PromptStatus.OK) return null;
        return new ZoomChoice(false, r.Value);
    }

    private static bool Confirm(Editor ed)
    {
        var opts = new PromptKeywordOptions(L.T("\nContinue? [Yes/No]", "\nLanjutkan? [Yes/No]"), "Yes No") { AllowNone = true };
        opts.Keywords.Default = "Yes";
        var r = ed.GetKeywords(opts);
        // Enter counts as Yes. ESC returns false, which the caller treats as a cancel.
        return r.Status == PromptStatus.None || (r.Status == PromptStatus.OK && r.StringResult == "Yes");
    }

    // ---------------------------------------------------------------- download + output

    private static void Download(Editor ed, List<Tile> missing, TileSource source, MapSettings s)
    {
        using var cts = new CancellationTokenSource();
        var done = 0;

        // The worker only increments the counter. The meter and messages are touched only on the
        // main thread, in Report.
        var task = Task.Run(() => TileService.DownloadAsync(missing, source, s, () => Interlocked.Increment(ref done), cts.Token));

        // ESC cancels: the main thread polls UserBreak while the download runs.
        using var meter = new ProgressMeter();
        meter.Start(L.T($"Downloading {missing.Count} map tiles (ESC to cancel)", $"Men-download {missing.Count} tile peta (ESC untuk batal)"));
        meter.SetLimit(missing.Count);
        var reported = 0;

        // Drain progress here, on the main thread, rather than marshalling from the worker.
        void Report()
        {
            var now = Volatile.Read(ref done);
            if (now == reported) return;
            // The meter only advances one step per call, so it is stepped once for each tile
            // finished since the last report.
            for (var i = reported; i < now; i++) meter.MeterProgress();
            reported = now;
            ed.WriteMessage(L.T($"\nDownloading tile {now}/{missing.Count}...", $"\nMen-download tile {now}/{missing.Count}..."));
        }

        try
        {
            // Wait rethrows a faulted or cancelled task as an AggregateException. The 200 ms
            // timeout is how often progress is drained and ESC is checked.
            while (!task.Wait(200))
            {
                Report();
                // Cancel is requested once. Later loop passes just wait for the worker to notice
                // the token.
                if (!cts.IsCancellationRequested && HostApplicationServices.Current.UserBreak())
                {
                    ed.WriteMessage(L.T("\nCancelling download...", "\nMembatalkan download..."));
                    cts.Cancel();
                }
            }
            // One last drain after the task ends, so tiles finished in the final interval are
            // still counted.
            Report();
        }
        catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is OperationCanceledException))
        {
            throw new OperationCanceledException();
        }
        finally
        {
            // The meter is stopped on success, cancel and error alike.
            meter.Stop();
        }
    }

    private static string OutputPath(Editor ed, Document doc, MapSettings s, TileSource source, int zoom)
    {
        // Per-user folder if the drawing is unsaved, so nothing is ever written next to an arbitrary location by surprise.
        var drawingName = doc.IsNamedDrawing ? Path.GetFileNameWithoutExtension(doc.Name) : "Unsaved drawings";

        string folder;
        // A blank custom folder falls back to the per-user maps folder.
        if (s.Output == OutputLocation.CustomFolder && !string.IsNullOrWhiteSpace(s.CustomOutputFolder))
            folder = s.CustomOutputFolder;
        else if (s.Output == OutputLocation.NextToDrawing && doc.IsNamedDrawing)
            folder = Path.Combine(Path.GetDirectoryName(doc.Name)!, drawingName + "_maps");
        else
            folder = Path.Combine(MapSettings.MapsFolder, drawingName);

        var stem = $"{TileService.SafeName(source.Name)}_z{zoom}_{DateTime.Now:yyyyMMdd_HHmmss}";
        var ext = s.Format == OutputFormat.Png ? ".png" : ".jpg";
        var path = Path.Combine(folder, stem + ext);
        // Stems are unique only to the second, so repeat runs within the same second get _2, _3,
        // and so on instead of overwriting.
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{stem}_{i}{ext}");
        return path;
    }
}
