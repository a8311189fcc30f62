using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace JalteRo.Hpdb;

/// <summary>
/// Post-processes a saved workbook in place: every cell format (xl/styles.xml cellXfs) gets the
/// apply* flags of the parts it sets, so readers that honour the flags show the fonts, fills,
/// borders, number formats and alignment that were written.
/// </summary>
public static class XlsxStyleFlags
{
    public static void Fix(string path)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        var entry = zip.GetEntry("xl/styles.xml");
        if (entry is null)
            return;

        XDocument doc;
        using (var s = entry.Open())
            doc = XDocument.Load(s);
        var ns = doc.Root!.Name.Namespace;
        foreach (var xf in doc.Root.Elements(ns + "cellXfs").Elements(ns + "xf"))
        {
            Flag(xf, "fontId", "applyFont");
            Flag(xf, "fillId", "applyFill");
            Flag(xf, "borderId", "applyBorder");
            Flag(xf, "numFmtId", "applyNumberFormat");
            if (xf.Element(ns + "alignment") is not null) xf.SetAttributeValue("applyAlignment", "1");
            if (xf.Element(ns + "protection") is not null) xf.SetAttributeValue("applyProtection", "1");
        }

        entry.Delete();
        using var o = zip.CreateEntry("xl/styles.xml").Open();
        doc.Save(o);
    }

    /// <summary>Sets the flag when the format names a part other than the default (id 0).</summary>
    private static void Flag(XElement xf, string id, string flag)
    {
        if ((string?)xf.Attribute(id) is { } v && v != "0")
            xf.SetAttributeValue(flag, "1");
    }
}
