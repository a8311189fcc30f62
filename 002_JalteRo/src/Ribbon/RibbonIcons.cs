/*
 * Builds the ribbon's icons from a table of SVG-style path strings drawn in a 32 x 32 coordinate
 * space, and turns a named icon into a scalable WPF image. Small factory helpers create Part
 * records for plain strokes, accent fills, dashed strokes, circles, ellipses and rectangles with
 * optional rounded corners. They format every number with the invariant culture. Get looks the
 * name up in Art, scales a drawing group to the requested size and draws each non-empty part with
 * either the theme ink or the caller's accent colour. The nested Accent class holds one predefined
 * colour per ribbon group for callers to pass in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace JalteRo.Ribbon;

/// <summary>
/// Ribbon-iconen als padgegevens met accentkleuren per groep.
/// </summary>
public static class RibbonIcons
{
    /// <summary>
    /// Data is path markup for Geometry.Parse. Accent chooses the group colour instead of the ink
    /// colour. Fill paints the shape instead of stroking its outline. Dash strokes it with a dashed
    /// pen.
    /// </summary>
    private sealed record Part(string Data, bool Accent = false, bool Fill = false, bool Dash = false);

    /// <summary>
    /// A plain stroke, optionally in the accent colour, and never filled or dashed.
    /// </summary>
    private static Part P(string d, bool accent = false) => new(d, accent);
    /// <summary>
    /// Always accent-coloured and filled; in Get a filled part gets no pen, so it shows as a solid
    /// shape without an outline.
    /// </summary>
    private static Part F(string d) => new(d, Accent: true, Fill: true);      // accent vulling
    /// <summary>
    /// A dashed stroke, in ink unless accent is set.
    /// </summary>
    private static Part D(string d, bool accent = false) => new(d, accent, Dash: true);

    /// <summary>
    /// Draws the circle as two half-circle arcs, from the left point to the right point and back,
    /// because a single arc that ends where it starts draws nothing. Example: Circle(16, 16, 11)
    /// gives "M5,16 A11,11 0 1 1 27,16 A11,11 0 1 1 5,16 Z".
    /// </summary>
    private static Part Circle(double cx, double cy, double r, bool accent = false) =>
        new(Ci($"M{cx - r},{cy} A{r},{r} 0 1 1 {cx + r},{cy} A{r},{r} 0 1 1 {cx - r},{cy} Z"), accent);

    /// <summary>
    /// Uses the same two-arc scheme with separate horizontal and vertical radii; it always draws in
    /// ink.
    /// </summary>
    private static Part Ellipse(double cx, double cy, double rx, double ry) =>
        new(Ci($"M{cx - rx},{cy} A{rx},{ry} 0 1 1 {cx + rx},{cy} A{rx},{ry} 0 1 1 {cx - rx},{cy} Z"));

    /// <summary>
    /// After an absolute move, the outline uses only relative h, v and a commands. With r &gt; 0,
    /// each edge is shortened by 2r and each corner is a quarter arc of radius r. Example: Rect(3,
    /// 5, 26, 22, 2) starts at 5,5, runs to 27,5, arcs to 29,7, drops to 29,25, arcs to 27,27 and
    /// continues round to 5,5.
    /// </summary>
    private static Part Rect(double x, double y, double w, double h, double r = 0, bool accent = false, bool dash = false)
    {
        // Zero or a negative radius gives sharp corners. The "select" icon uses this case with
        // dash set, which gives a dashed frame with square corners.
        if (r <= 0) return new(Ci($"M{x},{y} h{w} v{h} h{-w} Z"), accent, false, dash);
        return new(
            Ci($"M{x + r},{y} h{w - 2 * r} a{r},{r} 0 0 1 {r},{r} v{h - 2 * r} a{r},{r} 0 0 1 {-r},{r} h{-(w - 2 * r)} a{r},{r} 0 0 1 {-r},{-r} v{-(h - 2 * r)} a{r},{r} 0 0 1 {r},{-r} Z"),
            accent, false, dash);
    }

    /// <summary>
    /// Invariant formatting writes 1.5 as "1.5" rather than "1,5" under a Dutch culture, where the
    /// comma would split one coordinate into two numbers in the path markup.
    /// </summary>
    private static string Ci(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---------------- iconen (viewBox 0 0 32 32) ----------------
    private static readonly Dictionary<string, Part[]> Art = new()
    {
        ["map"] = new Part[]
        {
            P("M12 3.2 L20 5.8 V28.8 L12 26.2 Z", false),
            P("M20 5.8 L28 3.2 V26.2 L20 28.8 Z", false),
            P("M4.7 4.1 L12 3.2 V26.2 L4.7 27.1 Z", true),
            Circle(21, 18.5, 1.3, true),
        },
        ["refresh"] = new Part[]
        {
            P("M5.5 17A10.5 10.5 0 0 1 25.6 13.3"),
            P("M25.6 13.3 L29.3 8.3"),
            P("M25.6 13.3 L20.6 16.9", true),
        },
        ["adjust"] = new Part[] { Circle(16, 16, 11), F("M5 16 A11 11 0 0 1 21 5.1 A5.5 5.5 0 0 1 10.1 16 Z") },
        ["globe"] = new Part[]
        {
            Circle(16, 16, 10),
            Ellipse(16, 16, 4.5, 10),
            P("M6.5 11.5 H25.5"),
            P("M6.5 20.6 C12 23.5 18 19 25.5 20.6", true),
        },
        ["pole"] = new Part[]
        {
            P("M16 7 V24"),
            Rect(18, 17, 11, 8, 1.5, true),
            P("M18 21.5 H27.5", true),
        },
        ["renumber"] = new Part[]
        {
            P("M5 21 H27"),
            P("M13 21 V12 H21 V16", true),
            P("M19.2 13.8 L21 12 L22.8 13.8", true),
        },
        ["rottext"] = new Part[]
        {
            P("M5 25 L12 6 L19 25"),
            P("M16 19 L24 11 L29.2 16.2 L21.2 24.2 Z", true),
            P("M24 11 L21.2 24.2", true),
        },
        ["aligntext"] = new Part[]
        {
            P("M16 6 V26"),
            P("M5 9.5 H27"),
            P("", true),
            Circle(10, 25, 1.8, true),
            Circle(22, 25, 1.8, true),
        },
        ["keymap"] = new Part[]
        {
            Rect(3, 5, 26, 22, 2),
            P("M3.5 12 H29.5"),
            Rect(17, 17, 9, 7, 1, true),
        },
        ["annot"] = new Part[]
        {
            Rect(3, 5, 15, 19, 1.5),
            P("M7 9.5 H14 M7 13 H14 M7 16.5 H12"),
            Rect(13, 9, 15, 19, 1.5, true),
            P("M17 14.5 H25 M17 18 H25 M17 21.5 H22", true),
        },
        ["abdannot"] = new Part[]
        {
            Rect(3, 5, 15, 19, 1.5),
            P("M6 9.5 H9 M12 9.5 H15 M6 13 H9 M12 13 H15 M6 16.5 H12"),
            Rect(13, 9, 15, 19, 1.5, true),
            P("M16 14.5 H19 M22 14.5 H25 M16 18 H19 M22 18 H25 M16 21.5 H22", true),
        },
        ["check"] = new Part[] { P("M5 16 L13.5 25.5 L28 7"), P("M16 16 L21.5 25.5", true) },
        ["kmzimport"] = new Part[]
        {
            P("M7 23 H25", false),
            P("M16 4 V18 M10.5 12.5 L16 18 L21.5 12.5", true),
            Circle(9, 23, 1.5),
            Circle(16, 23, 1.5),
            Circle(23, 23, 1.5),
        },
        ["kmz"] = new Part[]
        {
            P("M7 23 H25", false),
            Circle(16, 13, 3.5, true),
        },
        ["hpdb"] = new Part[] { Rect(4, 5, 24, 22, 2), P("M4 12 H28 M14 5 V12", false), P("M17.5 16.5 H23 M20.2 13.7 V19.3", true) },
        ["boq"] = new Part[] { Rect(5, 4, 22, 24, 2), P("M5 12 H27 M13 4 V12 M5 20 H27"), P("M9.5 24 V16.5 M16 24 V13 M22.5 24 V18", true) },
        ["kopstyle"] = new Part[]
        {
            Rect(3, 6, 26, 20, 1.5),
            P("M7 11 H25 M7 14.5 H18 M7 18 H13"),
            Rect(23.5, 8, 4, 3, 0.5, true),
            P("M7 22.5 H16", true),
        },
        ["summary"] = new Part[] { Rect(4, 5, 24, 22, 2), P("M4.5 13 H27.5 M10 13 V27"), P("M14.5 17 H22.5 M14.5 20.5 H20.5 M14.5 24 H22.5", true) },
        ["summaryupdate"] = new Part[] { Rect(4, 5, 24, 22, 2), P("M4.5 13 H27.5 M10 13 V27"), P("M14.5 17 H20.5", true), P("M24.2 17 A5.2 5.2 0 0 1 26.2 23", true) },
        ["pdf"] = new Part[] { P("M8 21 H24 M8 11.5 L16 18 L24 11.5", false), P("", false), P("M16 18 V3 M11.5 7.5 L16 3 L20.5 7.5", true) },
        ["sisir"] = new Part[] { P("M5 28 H27", false), P("M6 21 L21.5 5 L27 10.5 L12 26 L6 28 Z", true), P("M4.5 21.5 L7.5 23.5 L11 20", false) },
        ["mancore"] = new Part[]
        {
            Circle(16, 16, 12),
            Circle(16, 10, 2.3, true),
            Circle(21.2, 13, 2.3, true),
            Circle(21.2, 19, 2.3, true),
            Circle(16, 22, 2.3, true),
            Circle(10.8, 19, 2.3, true),
            Circle(10.8, 13, 2.3, true),
        },
        ["lots"] = new Part[] { P("M4 25 L28 7 H16 L4 16 Z", false), P("M6 22 L26 7.5 H17.5 L6 16.8 Z", false), F("M16 25 L28 7 L26 7.5 L6 22 Z") },
        ["fatarea"] = new Part[] { D("M19 9 H27 V17", false), Rect(11.5, 12.5, 9, 7, 1, true) },
        ["fatarrow"] = new Part[] { Rect(11.5, 12.5, 9, 7, 1, true), P("M5 25 L23 7 M23 16 V7 H14", false) },
        ["autoarrow"] = new Part[] { P("M6 9.5 L15 16 L6 22.5", false), P("M22.5 13 V19 M19.5 16 H25.5", true) },
        ["fatpole"] = new Part[] { P("M6 9.5 L15 16 L6 22.5", false), Rect(17, 15, 12, 9, 1.5, true), P("M20 20 H26", false), P("M22 16 V22", true) },
        ["connect"] = new Part[] { Circle(7, 25, 3, true), P("M10 25 C20 16 26 21 27.5 8") },
        ["dim"] = new Part[]
        {
            P("M8 25 L24 9", false),
            P("M12 20.8 L14.9 17.9 M17.1 14.1 L20 11.2", true),
        },
        ["select"] = new Part[] { Rect(4, 6, 24, 20, 0, false, true), P("M11 16 L14.7 19.7 L22 11", true) },
        ["length"] = new Part[] { P("M4 27 L28 5"), P("M7.5 24.5 L10 22 M11.5 20.5 L14 18 M15.5 16.5 L18 14 M19.5 12.5 L22 10 M23.5 8.5 L26 6", true) },
        ["nav"] = new Part[] { Rect(4, 4, 24, 24, 2), P("M4.5 12 H27.5"), P("M10 16 H15 M14.3 15.3 L16.5 17.5 L14.3 19.7", true) },
        ["settings"] = new Part[] { Circle(16, 16, 4), P("M15 3h2 l1 3.6 h-4 Z M15 29h2 l1 -3.6 h-4 Z M26.6 8 L27.8 10 L24.2 12 L22.2 9.4 Z") },
        ["site"] = new Part[] { Rect(5, 4, 22, 24, 2), P("M9.5 10.5 H16 M19 10.5 H22.5 M9.5 14 H16 M19 14 H22.5 M9.5 17.5 H16 M19 17.5 H22.5 M9.5 22 H16 M19 22 H22.5", false), P("M26 10 A5.5 5.5 0 0 1 26.1 21.2 L21.2 26.2 H10.8 L5.9 21.2 A5.5 5.5 0 0 1 6 10 Z", true) },
        ["profile"] = new Part[] { Rect(5, 4, 22, 24, 2), P("M12.5 28 V16 H24.5 V28 M17.3 21 V28 M12.5 21 H24.5", false) },
        ["license"] = new Part[] { Circle(10, 16, 6), P("M15.5 7 H29.5 V15.5 H20.5 V21 M15.5 8.5 A1.6 1.6 0 0 1 13.8 10.1 M17.3 8.5 A1.6 1.6 0 0 0 19 10.1 M15.5 15.5 A1.6 1.6 0 0 1 13.8 13.9 M17.3 15.5 A1.6 1.6 0 0 0 19 13.9"), P("", true), Circle(10, 16, 1.8, true) },
        ["help"] = new Part[] { Circle(16, 16, 12), P("M12.5 12.5 C12.5 9.7 19.5 9.7 19.5 13 C19.5 14.9 16 15.3 16 17.9 M16 22.4 H16.1", true), F("M16.5 21 H17.6 V22.1 H16.5 Z") },
        ["start"] = new Part[] { P("M7 29 V3.5 L16 7 L25 3.5 V16.5 L16 20.5 Z", false), P("M11.8 8 V12.5", true) },
        ["news"] = new Part[] { P("M7.5 27.5 V8.5 M14.5 16.5 L24 7.5 L29.5 12 L20 21.5 L13.8 23.3 Z", false), P("M13.8 23.3 L15.8 25.3", true) },
        ["update"] = new Part[] { P("M10.8 15.5 A5.2 5.2 0 0 1 21.5 12"), P("M21.5 12 L24.6 10.1", true), P("M21.5 21 L15.8 23.9L16 21.9", true) },
        ["support"] = new Part[] { P("M7 17 A9 9 0 0 1 25 17"), P("M8.9 20.5 H11.6 M14.6 20.5 H17.9 M20.9 20.5 H23.1", true) },
        ["about"] = new Part[] { Circle(16, 16, 12), P("M16 14.8 V24.6", true), F("M16 9 A1.5 1.5 0 0 0 16 12 A1.5 1.5 0 0 0 16 9 Z") },
    };

    /// <summary>
    /// One colour per ribbon group, parsed once when the class is first used. Get does not read
    /// these itself; the caller passes one of them as accent.
    /// </summary>
    public static class Accent
    {
        public static readonly Color Setup = C("#56B870");
        public static readonly Color Draft = C("#26B3A3");
        public static readonly Color Poles = C("#4AA8F0");
        public static readonly Color Annotate = C("#FF8A3D");
        public static readonly Color Check = C("#EF5350");
        public static readonly Color Export = C("#A07EE0");
        public static readonly Color Sheets = C("#F0A92E");
        public static readonly Color Zalmerel = C("#90A4AE");
    }

    /// <summary>
    /// ColorConverter.ConvertFromString returns object, hence the cast to Color.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// The icon at size x size pixels: strokes in the theme's ink, accent parts (and fills) in the
    /// group's colour. An unknown name gives an empty square.
    /// </summary>
    public static ImageSource Get(string icon, int size, Color accent, bool dark)
    {
        // The ink colour is light for a dark theme and dark otherwise. New brushes are created on
        // every call.
        var ink = new SolidColorBrush(dark ? C("#E6E6E6") : C("#333333"));
        var acc = new SolidColorBrush(accent);
        // Maps the 32-unit view box to size pixels. Example: size 16 gives a factor of 0.5, so a
        // stroke 2 units wide renders 1 pixel wide.
        var group = new DrawingGroup { Transform = new ScaleTransform(size / 32.0, size / 32.0) };
        // A transparent square keeps the 32 x 32 view box, so every icon has the same bounds.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 32, 32))));
        // An unknown name yields an empty array, so the image holds only the transparent square.
        // Parts with empty Data are skipped and add nothing to the drawing.
        foreach (var part in Art.GetValueOrDefault(icon, []).Where(p => p.Data.Length > 0))
        {
            var brush = part.Accent ? acc : ink;
            // The width of 2 is in view-box units and scales with the icon. Round caps and joins
            // keep short segments and sharp corners soft at small sizes.
            var pen = new Pen(brush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            // WPF dash lengths are multiples of the pen thickness, so 1.5 on a 2-unit pen gives
            // dashes and gaps 3 units long.
            if (part.Dash) pen.DashStyle = new DashStyle(new[] { 1.5, 1.5 }, 0);
            // A filled part gets the brush and no pen. Every other part gets the pen and no fill,
            // so open paths such as arcs are never filled in.
            group.Children.Add(new GeometryDrawing(part.Fill ? brush : null, part.Fill ? null : pen, Geometry.Parse(part.Data)));
        }
        var image = new DrawingImage(group);
        // Freezing makes the image immutable, so it can be shared between threads and WPF does not
        // have to watch it for changes.
        image.Freeze();
        return image;
    }
}
