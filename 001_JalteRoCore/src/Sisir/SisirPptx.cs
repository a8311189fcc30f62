/*
 * Builds PowerPoint decks for SISIR drawings. Slides turns each per-FDT sheet into one diagram
 * slide followed by the pages from SisirSlides.OpmPages. Write clones the template's first slide
 * once per slide, fills its text placeholders and appends generated shape XML to its shape tree.
 * It copies every other template entry unchanged, drops the template's numbered slide parts, and
 * rewrites the presentation slide list, its relationships, the content-type overrides and
 * docProps/app.xml so they name exactly the new slides. The private helpers turn each PShape into
 * DrawingML for lines, text boxes, preset shapes or tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteRo.Core.Sisir;

public static class SisirPptx
{
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;

    public sealed record Slide(string Title1, string Title2, string Route, IReadOnlyList<PShape> Shapes);

    /// <summary>All SISIR slides from the engine's per-FDT sheets: the diagram, then the splice
    /// box pages.</summary>
    public static List<Slide> Slides(IEnumerable<SisirSheetData> sheets, SisirRules rules)
    {
        var slides = new List<Slide>();
        foreach (var s in sheets)
        {
            // The diagram slide carries the sheet title as its second title; the following pages
            // use the FDT ID for both the second title and the route.
            slides.Add(new Slide("DIAGRAM SISIR", s.Title, s.Fdt.Id, SisirSlides.Diagram(s)));
            foreach (var page in SisirSlides.OpmPages(s, rules))
            {
                slides.Add(new Slide("DIAGRAM SISIR", s.Fdt.Id, s.Fdt.Id, page));
            }
        }
        return slides;
    }

    /// <summary>Writes slides into the template pptx (Release 10 Appendix C / ¶11).</summary>
    public static int Write(string templatePath, string outPath, IReadOnlyList<Slide> slides,
        string project, string drawingType)
    {
        // The template must contain slide1.xml, its rels, presentation.xml, its rels and
        // [Content_Types].xml; TemplateText throws InvalidDataException naming the first part that
        // is missing.
        using var template = ZipFile.OpenRead(templatePath);
        var templateSlide = TemplateText(template, templatePath, SlidePart);
        var templateRels = TemplateText(template, templatePath, SlideRels);
        var presentation = TemplateText(template, templatePath, "ppt/presentation.xml");
        var presRels = TemplateText(template, templatePath, "ppt/_rels/presentation.xml.rels");
        var contentTypes = TemplateText(template, templatePath, "[Content_Types].xml");
        // Parts in this set are regenerated below; every other template entry except the slide
        // parts is copied through byte for byte.
        var own = new HashSet<string>
        {
            SlidePart, SlideRels, "ppt/presentation.xml", "ppt/_rels/presentation.xml.rels",
            "[Content_Types].xml", "docProps/app.xml",
        };
        // The archive is built under outPath plus ".tmp" and is moved onto outPath only after the
        // using block has closed it.
        var tmp = outPath + ".tmp";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // Entries are written as UTF-8 without a byte order mark.
            void Put(string name, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                w.Write(text);
            }
            // The regex matches every slideN.xml and its rels, so all template slides are dropped
            // and the new ones are numbered from 1.
            foreach (var e in template.Entries.Where(e => !own.Contains(e.FullName)
                && !Regex.IsMatch(e.FullName, "^ppt/slides/(_rels/)?slide\\d+\\.xml(\\.rels)?$")))
            {
                using var src = e.Open();
                using var dst = zip.CreateEntry(e.FullName, CompressionLevel.Optimal).Open();
                src.CopyTo(dst);
            }
            var sldIds = new StringBuilder();
            var relAdds = new StringBuilder();
            var overrides = new StringBuilder();
            for (var i = 0; i < slides.Count; i++)
            {
                var s = slides[i];
                // Placeholder values are XML-escaped; a placeholder the template slide lacks is
                // simply not filled.
                var xml = templateSlide
                    .Replace("{TITLE1}", Esc(s.Title1))
                    .Replace("{TITLE2}", Esc(s.Title2))
                    .Replace("{PROJECT}", Esc(project))
                    .Replace("{DRAWINGTYPE}", Esc(drawingType))
                    .Replace("{ROUTE}", Esc(s.Route));
                // Shapes go just before the last </p:spTree>, after the template's own shapes; a
                // template slide without that tag gives -1 here and Substring throws.
                var cut = xml.LastIndexOf("</p:spTree>", StringComparison.Ordinal);
                xml = xml.Substring(0, cut) + Shapes(s.Shapes) + xml.Substring(cut);
                Put($"ppt/slides/slide{i + 1}.xml", xml);
                // Every slide reuses slide1's rels, so layout and media references in the cloned
                // XML still resolve.
                Put($"ppt/slides/_rels/slide{i + 1}.xml.rels", templateRels);
                // Slide i+1 gets sldId 256+i, since PresentationML slide IDs start at 256. The
                // third slide, for example, gets id 258, rIdZalmerel3 and slide3.xml, and the
                // relationship and override below use the same number.
                sldIds.Append($"<p:sldId id=\"{256 + i}\" r:id=\"rIdZalmerel{i + 1}\"/>");
                relAdds.Append($"<Relationship Id=\"rIdZalmerel{i + 1}\" Type=\"{SlideType}\" Target=\"slides/slide{i + 1}.xml\"/>");
                overrides.Append($"<Override PartName=\"/ppt/slides/slide{i + 1}.xml\" ContentType=\"{SlideContent}\"/>");
            }
            // The lazy, Singleline match replaces the whole existing slide list, even across line
            // breaks.
            Put("ppt/presentation.xml", Regex.Replace(presentation, "<p:sldIdLst>.*?</p:sldIdLst>", $"<p:sldIdLst>{sldIds}</p:sldIdLst>", RegexOptions.Singleline));
            // Every existing slide relationship is removed before the new ones are added ahead of
            // the closing tag, so no relationship points to a dropped slide.
            Put("ppt/_rels/presentation.xml.rels",
                Regex.Replace(presRels, "<Relationship [^>]*Type=\"" + Regex.Escape(SlideType) + "\"[^>]*/>", "")
                    .Replace("</Relationships>", relAdds + "</Relationships>"));
            // Overrides for the dropped slide parts are removed the same way, and one is added per
            // new slide.
            Put("[Content_Types].xml", Regex.Replace(contentTypes, "<Override PartName=\"/ppt/slides/slide\\d+\\.xml\"[^>]*/>", "")
                .Replace("</Types>", overrides + "</Types>"));
            // app.xml is replaced outright so its slide count matches the new deck.
            Put("docProps/app.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">"
                + $"<Application>Microsoft Office PowerPoint</Application><PresentationFormat>A3 Paper (297x420 mm)</PresentationFormat><Slides>{slides.Count}</Slides></Properties>");
        }
        Polyfills.Polyfill.Move(tmp, outPath, true);
        return slides.Count;
    }

    private const string SlidePart = "ppt/slides/slide1.xml";
    private const string SlideRels = "ppt/slides/_rels/slide1.xml.rels";
    private const string SlideType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide";
    private const string SlideContent = "application/vnd.openxmlformats-officedocument.presentationml.slide+xml";

    /// <summary>Template text parts are mandatory: a template without them is not ours to patch.</summary>
    private static string TemplateText(ZipArchive zip, string templatePath, string name)
    {
        // The reader is given Encoding.UTF8, which also skips a leading byte order mark.
        using var r = new StreamReader(
            (zip.GetEntry(name) ?? throw new InvalidDataException(Path.GetFileName(templatePath) + ": " + name + " missing")).Open(),
            Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added for the other characters are not
    /// escaped a second time.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static string Shapes(IReadOnlyList<PShape> shapes)
    {
        var b = new StringBuilder();
        // Shape IDs run 1001, 1002 and so on; an unknown kind still uses up a number but writes
        // nothing.
        var id = 1000;
        foreach (var p in shapes)
        {
            id++;
            b.Append(p.Kind switch
            {
                PKind.Line => Line(p, id),
                PKind.Text => Text(p, id),
                PKind.Triangle => Geometry(p, id, "triangle", "70AD47", "000000"),
                PKind.Joint => Geometry(p, id, "noSmoking", "4472C4", "1F3864"),
                PKind.Table => Table(p, id),
                _ => "",
            });
        }
        return b.ToString();
    }

    private static string Xfrm(long x, long y, long w, long h, double rotation = 0, string flips = "", string ns = "a")
    {
        // Degrees become 60000ths of a degree, reduced modulo one full turn: 90 gives 5400000 and
        // 450 also gives 5400000. C#'s % keeps the sign, so -90 gives -5400000.
        var rot = rotation != 0 ? $" rot=\"{(long)Math.Round(rotation * 60000) % 21600000}\"" : "";
        // Negative extents are clamped to zero.
        return $"<{ns}:xfrm{rot}{flips}><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{Math.Max(0, w)}\" cy=\"{Math.Max(0, h)}\"/></{ns}:xfrm>";
    }

    private static string Fill(string color) => $"<a:solidFill><a:srgbClr val=\"{color}\"/></a:solidFill>";

    private static string Line(PShape p, int id)
    {
        // The line's box starts at its smaller corner and has its absolute size, and the flips
        // keep its direction. A line from (100,50) to (20,80) gets offset (20,50), size (80,30)
        // and flipH.
        var flips = (p.X2 < p.X ? " flipH=\"1\"" : "") + (p.Y2 < p.Y ? " flipV=\"1\"" : "");
        return $"<p:cxnSp><p:nvCxnSpPr><p:cNvPr id=\"{id}\" name=\"Line {id}\"/><p:cNvCxnSpPr/><p:nvPr/></p:nvCxnSpPr><p:spPr>"
            + Xfrm(Math.Min(p.X, p.X2), Math.Min(p.Y, p.Y2), Math.Abs(p.X2 - p.X), Math.Abs(p.Y2 - p.Y), flips: flips, ns: "a")
            + $"<a:prstGeom prst=\"line\"><a:avLst/></a:prstGeom><a:ln w=\"{p.W}\">{Fill(p.Color)}"
            + (p.Dash ? "<a:prstDash val=\"sysDash\"/>" : "")
            + "</a:ln></p:spPr></p:cxnSp>";
    }

    /// <summary>
    /// Empty text writes only endParaRPr, so the empty paragraph still has the requested size.
    /// </summary>
    private static string Run(string text, double size, bool bold, string color)
        => text.Length == 0
            ? $"<a:endParaRPr lang=\"en-US\" sz=\"{Sz(size)}\" dirty=\"0\"/>"
            : $"<a:r><a:rPr lang=\"en-US\" sz=\"{Sz(size)}\"{(bold ? " b=\"1\"" : "")} dirty=\"0\">{Fill(color)}</a:rPr><a:t>{Esc(text)}</a:t></a:r>";

    /// <summary>
    /// DrawingML sizes are in hundredths of a point: 7 pt gives 700.
    /// </summary>
    private static int Sz(double pt) => (int)Math.Round(pt * 100);

    private static string Algn(PAlign a) => a switch { PAlign.Center => "ctr", PAlign.Right => "r", _ => "l" };

    private static string Text(PShape p, int id)
    {
        // A borderless box has zero insets so its text sits on the box edge; a bordered box keeps
        // the default insets and gets a 12700 EMU (1 pt) black outline.
        var ins = p.Border ? "" : " lIns=\"0\" tIns=\"0\" rIns=\"0\" bIns=\"0\"";
        var line = p.Border ? $"<a:ln w=\"12700\">{Fill("000000")}</a:ln>" : "";
        return $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"Text {id}\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr>"
            + Xfrm(p.X, p.Y, p.W, p.H, p.Rotation)
            + $"<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:noFill/>{line}</p:spPr>"
            + $"<p:txBody><a:bodyPr wrap=\"{(p.Wrap ? "square" : "none")}\"{ins} rtlCol=\"0\" anchor=\"ctr\"><a:noAutofit/></a:bodyPr><a:lstStyle/><a:p><a:pPr algn=\"{Algn(p.Align)}\"/>{Run(p.Text, p.Size, p.Bold, p.Color)}</a:p></p:txBody></p:sp>";
    }

    private static string Geometry(PShape p, int id, string prst, string fill, string line)
        => $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"Shape {id}\"/><p:cNvSpPr/><p:nvPr/></p:nvSpPr><p:spPr>"
           + Xfrm(p.X, p.Y, p.W, p.H, 0)
           + $"<a:prstGeom prst=\"{prst}\"><a:avLst/></a:prstGeom>{Fill(fill)}<a:ln w=\"9525\">{Fill(line)}</a:ln></p:spPr></p:sp>";

    /// <summary>Table: gridCol widths, gridSpan/hMerge merges, thin black cell borders and a fixed
    /// row height.</summary>
    private static string Table(PShape p, int id)
    {
        // Without columns the grid is empty and the frame width is 0.
        var cols = p.Columns ?? Array.Empty<long>();
        var b = new StringBuilder();
        b.Append($"<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"{id}\" name=\"Table {id}\"/>"
            + "<p:cNvGraphicFramePr><a:graphicFrameLocks noGrp=\"1\"/></p:cNvGraphicFramePr><p:nvPr/></p:nvGraphicFramePr>"
            + Xfrm(p.X, p.Y, cols.Sum(), p.H, ns: "p")
            + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/table\"><a:tbl><a:tblPr/><a:tblGrid>");
        foreach (var w in cols)
        {
            b.Append($"<a:gridCol w=\"{w}\"/>");
        }
        b.Append("</a:tblGrid>");
        // The cell borders are 6350 EMU, half a point.
        var borderAttr = "w=\"6350\">" + Fill("000000");
        var borders = $"<a:lnL {borderAttr}</a:lnL><a:lnR {borderAttr}</a:lnR><a:lnT {borderAttr}</a:lnT><a:lnB {borderAttr}</a:lnB>";
        foreach (var row in p.Rows ?? Array.Empty<IReadOnlyList<PCell>>())
        {
            b.Append($"<a:tr h=\"{p.RowHeight}\">");
            foreach (var c in row)
            {
                // A cell spanning columns is followed by Span-1 hMerge cells, so each row still
                // has one tc per gridCol: Span 3 writes one tc with gridSpan and two merged cells.
                b.Append(c.Span > 1 ? $"<a:tc gridSpan=\"{c.Span}\">" : "<a:tc>");
                // Table text is always 7 pt, black and centred.
                b.Append("<a:txBody><a:bodyPr/><a:lstStyle/><a:p><a:pPr algn=\"ctr\"/>" + Run(c.Text, 7d, c.Bold, "000000") + "</a:p></a:txBody>");
                b.Append($"<a:tcPr marL=\"7937\" marR=\"7937\" marT=\"7937\" marB=\"0\" anchor=\"ctr\">{borders}{(c.Fill != null ? Fill(c.Fill) : "<a:noFill/>")}</a:tcPr></a:tc>");
                for (var s = 1; s < c.Span; s++)
                {
                    b.Append("<a:tc hMerge=\"1\"><a:txBody><a:bodyPr/><a:lstStyle/><a:p><a:endParaRPr lang=\"en-US\" sz=\"700\"/></a:p></a:txBody><a:tcPr/></a:tc>");
                }
            }
            b.Append("</a:tr>");
        }
        b.Append("</a:tbl></a:graphicData></a:graphic></p:graphicFrame>");
        return b.ToString();
    }
}
