/*
 * Serializes a KmlDocument into KML 2.2 XML and saves it either as a .kml file or as doc.kml
 * inside a .kmz zip. ToXml assigns ids s1, s2, … to the shared styles, writes them first, then
 * walks the folder and placemark tree recursively. Placemarks refer to a shared style by name
 * through that id map and may also carry an inline style. Numbers use round-trip invariant
 * formatting, with PyNum adding ".0" to whole numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using JalteRo.Core.Geo;
using JalteRo.Core.Polyfills;
using Polyfill = JalteRo.Core.Polyfills.Polyfill;

namespace JalteRo.Core.Kml;

/// <summary>Запись KmlDocument в KML и KMZ.</summary>
public static class KmlWriter
{
    private const string Ns = "http://www.opengis.net/kml/2.2";

    public static string ToXml(KmlDocument doc)
    {
        var styleIds = new Dictionary<string, string>();
        // Ids follow list position, so three styles give s1, s2 and s3. They are keyed by style
        // name, so a placemark's StyleUrl, which holds a name, becomes "#s2".
        for (int i = 0; i < doc.Styles.Count; i++) styleIds[doc.Styles[i].Name] = "s" + (i + 1);

        var sb = new StringBuilder();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = new UTF8Encoding(false),
        };
        // The writer subclass makes the XML declaration say utf-8; a plain StringWriter reports
        // UTF-16, which XmlWriter would put in the declaration.
        using (var tw = new Utf8StringWriter(sb))
        using (var w = XmlWriter.Create(tw, settings))
        {
            w.WriteStartDocument();
            w.WriteStartElement("kml", Ns);
            w.WriteStartElement("Document", Ns);
            w.WriteElementString("name", Ns, doc.Name);
            foreach (var s in doc.Styles) WriteStyle(w, s, styleIds[s.Name]);
            foreach (var f in doc.Root.Children) WriteFeature(w, f, styleIds);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndDocument();
        }
        // Read only after both using blocks end, so the XmlWriter has flushed all buffered output
        // into sb.
        return sb.ToString();
    }

    /// <summary>
    /// UTF-8 without a byte order mark, matching the encoding named in the declaration.
    /// </summary>
    public static void SaveKml(KmlDocument doc, string path) =>
        File.WriteAllText(path, ToXml(doc), new UTF8Encoding(false));

    public static void SaveKmz(KmlDocument doc, string path)
    {
        // The archive is built in a side file and moved onto path only once it is complete, so an
        // exception while writing stops before the move and leaves any existing file at path in
        // place.
        string tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var zip = new System.IO.Compression.ZipArchive(
                   fs, System.IO.Compression.ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry("doc.kml", System.IO.Compression.CompressionLevel.Optimal);
            // The entry stream is disposed at the end of this block, before the archive itself is
            // disposed and writes its directory.
            using var es = entry.Open();
            byte[] bytes = new UTF8Encoding(false).GetBytes(ToXml(doc));
            es.Write(bytes, 0, bytes.Length);
        }
        // .tmp → целевой файл
        Polyfill.Move(tmp, path, true);
    }

    private static void WriteStyle(XmlWriter w, KmlStyle s, string id)
    {
        w.WriteStartElement("Style", Ns);
        w.WriteAttributeString("id", id);
        // A shared IconStyle is written only when an icon link exists, and it then always carries
        // a scale; LineStyle likewise always carries a width.
        if (s.IconHref != null)
        {
            w.WriteStartElement("IconStyle", Ns);
            if (s.IconColor != null) w.WriteElementString("color", Ns, s.IconColor);
            w.WriteElementString("scale", Ns, PyNum(s.IconScale));
            w.WriteStartElement("Icon", Ns);
            w.WriteElementString("href", Ns, s.IconHref);
            w.WriteEndElement();
            w.WriteEndElement();
        }
        if (s.LabelColor != null || s.LabelScale.HasValue)
        {
            w.WriteStartElement("LabelStyle", Ns);
            if (s.LabelColor != null) w.WriteElementString("color", Ns, s.LabelColor);
            if (s.LabelScale.HasValue)
                w.WriteElementString("scale", Ns, PyNum(s.LabelScale.Value));
            w.WriteEndElement();
        }
        if (s.LineColor != null)
        {
            w.WriteStartElement("LineStyle", Ns);
            w.WriteElementString("color", Ns, s.LineColor);
            w.WriteElementString("width", Ns, PyNum(s.LineWidth));
            w.WriteEndElement();
        }
        if (s.PolyColor != null)
        {
            w.WriteStartElement("PolyStyle", Ns);
            w.WriteElementString("color", Ns, s.PolyColor);
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    private static void WriteFeature(
        XmlWriter w, KmlFeature f, Dictionary<string, string> styleIds)
    {
        if (f is KmlFolder folder)
        {
            w.WriteStartElement("Folder", Ns);
            w.WriteElementString("name", Ns, folder.Name);
            if (folder.Description != null)
                w.WriteElementString("description", Ns, folder.Description);
            foreach (var c in folder.Children) WriteFeature(w, c, styleIds);
            w.WriteEndElement();
            return;
        }
        // Any feature that is not a folder must be a KmlPlacemark; otherwise the cast throws
        // InvalidCastException.
        var p = (KmlPlacemark)f;
        w.WriteStartElement("Placemark", Ns);
        w.WriteElementString("name", Ns, p.Name);
        if (p.Description != null)
            w.WriteElementString("description", Ns, p.Description);
        // A StyleUrl that names no known style writes no styleUrl element rather than a dangling
        // reference.
        if (p.StyleUrl != null && styleIds.TryGetValue(p.StyleUrl, out var sid))
            w.WriteElementString("styleUrl", Ns, "#" + sid);
        // Unlike shared styles, every inline part is optional: IconStyle appears if any icon field
        // is set, and LineStyle has a color but no width.
        if (p.InlineStyle is { } st)
        {
            w.WriteStartElement("Style", Ns);
            if (st.IconColor != null || st.IconScale != null || st.IconHref != null)
            {
                w.WriteStartElement("IconStyle", Ns);
                if (st.IconColor != null) w.WriteElementString("color", Ns, st.IconColor);
                if (st.IconScale != null)
                    w.WriteElementString("scale", Ns, PyNum(st.IconScale.Value));
                if (st.IconHref != null)
                {
                    w.WriteStartElement("Icon", Ns);
                    w.WriteElementString("href", Ns, st.IconHref);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            if (st.LabelColor != null || st.LabelScale != null)
            {
                w.WriteStartElement("LabelStyle", Ns);
                if (st.LabelColor != null) w.WriteElementString("color", Ns, st.LabelColor);
                if (st.LabelScale != null)
                    w.WriteElementString("scale", Ns, PyNum(st.LabelScale.Value));
                w.WriteEndElement();
            }
            if (st.LineColor != null)
            {
                w.WriteStartElement("LineStyle", Ns);
                w.WriteElementString("color", Ns, st.LineColor);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        // A geometry type outside these three cases writes no geometry element, leaving a bare
        // Placemark.
        switch (p.GeometryType)
        {
            case KmlGeometryType.Point:
                w.WriteStartElement("Point", Ns);
                w.WriteElementString("coordinates", Ns, Coords(p.Coordinates));
                w.WriteEndElement();
                break;
            case KmlGeometryType.LineString:
                w.WriteStartElement("LineString", Ns);
                w.WriteElementString("coordinates", Ns, Coords(p.Coordinates));
                w.WriteEndElement();
                break;
            case KmlGeometryType.Polygon:
                w.WriteStartElement("Polygon", Ns);
                w.WriteStartElement("outerBoundaryIs", Ns);
                // Only an outer ring is written, with the coordinates exactly as given; the ring
                // is not closed here.
                w.WriteStartElement("LinearRing", Ns);
                w.WriteElementString("coordinates", Ns, Coords(p.Coordinates));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                break;
        }
        w.WriteEndElement();
    }

    /// <summary>
    /// Each point becomes "lon,lat,0", and points are joined by spaces, so (30.5, 50.25) gives
    /// "30.5,50.25,0"; "R" keeps every digit needed to read the value back.
    /// </summary>
    private static string Coords(IEnumerable<LonLat> coords) =>
        string.Join(" ", coords.Select(c =>
            c.Lon.ToString("R", CultureInfo.InvariantCulture) + "," +
            c.Lat.ToString("R", CultureInfo.InvariantCulture) + ",0"));

    /// <summary>str(float) Python: "1.0" вместо "1".</summary>
    public static string PyNum(double v)
    {
        string s = v.ToString("R", CultureInfo.InvariantCulture);
        // 1 formats as "1" and becomes "1.0", while 0.5 and 1E+20 already contain '.' or 'E' and
        // stay as they are.
        if (!Polyfill.Contains(s, '.') && !Polyfill.Contains(s, 'E')) s += ".0";
        return s;
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder sb)
            : base(sb, CultureInfo.InvariantCulture) { }
        /// <summary>
        /// Only the reported encoding changes; the text still goes into the StringBuilder as .NET
        /// strings.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
