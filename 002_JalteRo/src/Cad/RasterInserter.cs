using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Geo;
using JalteRo.Settings;

namespace JalteRo.Cad;

/// <summary>
/// Map images in model space: loading an image definition, tagging the images this tool
/// inserted, retracing an image's clip boundary and creating the layers they live on.
/// </summary>
public static class RasterInserter
{
    // Registered application used to tag map images this tool inserted, so a later
    // erase knows whether the image was ours.
    const string TagApp = "FTTH_MAP";

    /// <summary>
    /// Points an image definition at the map file and loads it, preferring a path
    /// <i>relative to the drawing</i> so the project folder can be moved without losing
    /// its map images. The absolute path is used when the file lies outside the drawing's
    /// folder or the relative load fails.
    /// </summary>
    static void LoadWithRelativePath(RasterImageDef def, string imagePath, string? drawingFolder)
    {
        if (drawingFolder is not null)
        {
            string relative = Path.GetRelativePath(drawingFolder, imagePath);
            // A result starting with ".." lies outside the drawing's folder. A rooted result lies
            // on another drive. Both skip the relative attempt.
            if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
            {
                // For drawing folder C:\p and image C:\p\maps\a.jpg, the source becomes
                // ".\maps\a.jpg".
                def.SourceFileName = "." + Path.DirectorySeparatorChar + relative;
                try
                {
                    def.Load();
                    // A load that does not throw but leaves the image unloaded also falls back to
                    // the absolute path.
                    if (def.IsLoaded) return;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
        }
        // Exceptions from the absolute load reach the caller.
        def.SourceFileName = imagePath;
        def.Load();
    }

    /// <summary>
    /// Inserts the map file as a raster image in model space: its bottom-left corner at
    /// <paramref name="bottomLeft"/>, its bottom and left edges running to <paramref name="bottomRight"/>
    /// and <paramref name="topLeft"/>, clipped to <paramref name="clipRing"/> (model points). Layer,
    /// fade, brightness, contrast, draw order and frame come from the settings.
    /// </summary>
    public static ObjectId Insert(Transaction tr, Database db, string imagePath, string? drawingFolder,
        Point3d bottomLeft, Point3d bottomRight, Point3d topLeft, IReadOnlyList<Point3d> clipRing, MapSettings settings)
    {
        // One image definition per map file, in the drawing's image dictionary under the file's name.
        ObjectId dictId = RasterImageDef.GetImageDictionary(db);
        if (dictId.IsNull) dictId = RasterImageDef.CreateImageDictionary(db);
        var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
        var def = new RasterImageDef();
        ObjectId defId = dict.SetAt(Path.GetFileNameWithoutExtension(imagePath), def);
        tr.AddNewlyCreatedDBObject(def, true);
        // Loaded once it belongs to the drawing, so a relative path resolves against the drawing's folder.
        LoadWithRelativePath(def, imagePath, drawingFolder);

        var image = new RasterImage();
        image.SetDatabaseDefaults(db);
        image.ImageDefId = defId;
        // The axes span the whole image: their lengths are its width and height in drawing units.
        image.Orientation = new CoordinateSystem3d(bottomLeft, bottomRight - bottomLeft, topLeft - bottomLeft);
        image.ShowImage = true;
        image.LayerId = EnsureLayer(tr, db, settings.ImageLayer, 8, true);
        image.Fade = (byte)settings.Fade;
        image.Brightness = (byte)settings.Brightness;
        image.Contrast = (byte)settings.Contrast;
        var space = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        ObjectId id = space.AppendEntity(image);
        tr.AddNewlyCreatedDBObject(image, true);
        // The reactor keeps the image tied to its definition when the drawing is saved and reopened.
        RasterImage.EnableReactors(true);
        image.AssociateRasterDef(def);

        // The clip boundary is kept in pixel space, the inverse of what ClipRingInModel reads back,
        // closed by repeating its first point.
        Matrix3d toPixel = image.PixelToModelTransform.Inverse();
        var ring = new Point2dCollection();
        foreach (Point3d p in clipRing)
        {
            Point3d q = p.TransformBy(toPixel);
            ring.Add(new Point2d(q.X, q.Y));
        }
        ring.Add(ring[0]);
        image.SetClipBoundary(ClipBoundaryType.Poly, ring);
        image.IsClipped = true;

        if (settings.SendToBack)
        {
            var order = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
            var ids = new ObjectIdCollection();
            ids.Add(id);
            order.MoveToBottom(ids);
        }
        // IMAGEFRAME: 0 no frame, 1 shown and plotted, 2 shown but not plotted.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("IMAGEFRAME", (short)settings.ImageFrame);
        return id;
    }

    /// <summary>
    /// The refreshed image takes the old one's place: its layer, fade, brightness, contrast and
    /// position in the draw order. The old image is erased (MapCleanup then detaches its file).
    /// </summary>
    public static void ReplaceImage(Transaction tr, Database db, ObjectId oldImageId, RasterImage newImage)
    {
        var old = (RasterImage)tr.GetObject(oldImageId, OpenMode.ForWrite);
        newImage.LayerId = old.LayerId;
        newImage.Fade = old.Fade;
        newImage.Brightness = old.Brightness;
        newImage.Contrast = old.Contrast;
        var space = CadUtil.ModelSpace(tr, db);
        var order = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
        order.SwapOrder(oldImageId, newImage.ObjectId);
        old.Erase();
    }

    /// <summary>Records which map file and zoom an image entity came from, so
    /// <see cref="ReadTag"/> can answer it without parsing the filename.</summary>
    public static void WriteTag(Transaction tr, Database db, Entity image, string source, int zoom)
    {
        var regApps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The application name must be registered before XData can name it.
        if (!regApps.Has(TagApp))
        {
            regApps.UpgradeOpen();
            var record = new RegAppTableRecord { Name = TagApp };
            regApps.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
        // Replaces this application's XData on the entity. The order is name, source, zoom, and
        // ReadTag relies on those positions.
        image.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, TagApp),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, source),
            new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)zoom));
    }

    /// <returns>The source path and zoom recorded by <see cref="WriteTag"/>, or
    /// <c>null</c> when this image was never inserted with the tag (older drawings).</returns>
    public static (string Source, int Zoom)? ReadTag(Entity image)
    {
        using ResultBuffer? rb = image.GetXDataForApplication(TagApp);
        TypedValue[]? values = rb?.AsArray();
        // An image without the tag, or with too few values, reads as untagged.
        if (values is null || values.Length < 3) return null;
        return ((string)values[1].Value, (short)values[2].Value);
    }

    /// <summary>The image's clip boundary as model-space points, ready to
    /// retrace as a closed polyline. A two-corner clip is expanded to its four
    /// corners, and a repeated closing point is dropped.</summary>
    public static List<Point3d> ClipRingInModel(RasterImage image)
    {
        var clip = image.GetClipBoundary().Cast<Point2d>().ToList();
        // Two clip points are opposite corners of a rectangle.
        if (clip.Count == 2)
        {
            Point2d a = clip[0], b = clip[1];
            clip = new List<Point2d>
            {
                a, new Point2d(b.X, a.Y), b, new Point2d(a.X, b.Y),
            };
        }
        // Clip points are in pixel space and are mapped to model space here.
        Matrix3d toModel = image.PixelToModelTransform;
        var ring = clip.Select(p => new Point3d(p.X, p.Y, 0).TransformBy(toModel)).ToList();
        // A last point within 1e-6 drawing units of the first counts as a repeated closing point.
        if (ring.Count > 1 && ring[0].DistanceTo(ring[^1]) < 1e-6)
            ring.RemoveAt(ring.Count - 1);   // the closing point is implied
        if (ring.Count < 3)
            throw new InvalidOperationException("the selected image has no usable clip boundary.");
        return ring;
    }

    public static ObjectId EnsureLayer(Transaction tr, Database db, string name, short colorIndex, bool plottable = true)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as it is. Its color and plot flag are not changed.
        if (layers.Has(name)) return layers[name];
        layers.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = name,
            Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
            IsPlottable = plottable,
        };
        ObjectId id = layers.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }
}
