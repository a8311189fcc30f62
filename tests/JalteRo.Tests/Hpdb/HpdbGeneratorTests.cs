using ClosedXML.Excel;
using JalteRo.Core.Boq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Hpdb;
using JalteRo.Core.Ids;
using JalteRo.Core.Kml;
using JalteRo.Core.Sisir;
using JalteRo.Hpdb;

namespace JalteRo.Tests.Hpdb;

public sealed class HpdbGeneratorTests : IDisposable
{
    private readonly IHpdbGenerator _generator = new HpdbGenerator();
    private readonly string _dir = Directory.CreateTempSubdirectory("hpdb").FullName;
    /// <summary>
    /// NominatimUrl is static, so the original value is saved here and put back in Dispose.
    /// Otherwise the local service would leak into other tests.
    /// </summary>
    private readonly string _nominatimUrl = HpdbOptions.NominatimUrl;

    public HpdbGeneratorTests() => HpdbOptions.NominatimUrl = LocalServices.Url;

    public void Dispose()
    {
        HpdbOptions.NominatimUrl = _nominatimUrl;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void GenerateWritesARowPerHomepassWithTheGeocodedRoadAndCity()
    {
        // One FDT, one FAT on LINE A and a FAT area with three homepass texts, in Palangka Raya.
        var d = new DrawingData();
        d.Fdts.Add(new FdtBlock("PLK-001.1", new XY(-20, 0), "OLT1", "F1"));
        d.Fats.Add(new FatBlock("PLK-001.A01", new XY(0, 0), "A1"));
        d.FatAreas.Add(new PolylineData("FAT AREA", [new(10, 10), new(40, 10), new(40, 40), new(10, 40)]));
        d.HomepassTexts.Add(new PointText("HP 1", new XY(15, 15), "H1"));
        d.HomepassTexts.Add(new PointText("HP 2", new XY(25, 25), "H2"));
        d.HomepassTexts.Add(new PointText("HP 3", new XY(35, 35), "H3"));
        d.Arrows.Add(new Segment(new XY(0, 0), new XY(15, 15)));
        ExportModel m = DsAssembler.Assemble(d, IdScheme.Std, "PLK");
        // HP 1 at (15,15) becomes 113.92015, -2.20985.
        KmzExporter.ConvertCoordinates(m.Entities, (x, y) => new LonLat(113.92 + x * 1e-5, -2.21 + y * 1e-5));
        string kml = KmlWriter.ToXml(KmzExporter.Build(m.Entities, Preset.LoadBuiltIn("MYREP"), "PLK"));
        string path = Path.Combine(_dir, "PLK_HPDB.xlsx");

        // The seed is fixed so repeated runs give the same workbook. Progress messages are
        // dropped.
        HpdbResult result = _generator.Generate(kml, path, new HpdbOptions { RandomSeed = 1 }, _ => { });

        Assert.Equal((1, 1, 3), (result.Fdts, result.Fats, result.Homepasses));
        using var wb = new XLWorkbook(path);
        IXLWorksheet ws = Assert.Single(wb.Worksheets);
        // The FDT id sits in D6, the header in row 8, and homepass rows start at row 9.
        Assert.Equal("PLK-001.1", ws.Cell(6, 4).GetString());
        // The length is checked first so the range below compares the whole header.
        Assert.Equal(62, HpdbConstants.ColumnHeaders.Length);
        Assert.Equal(HpdbConstants.ColumnHeaders, Enumerable.Range(1, 62).Select(c => ws.Cell(8, c).GetString()));
        Assert.Equal(["HP 1", "HP 2", "HP 3"], Enumerable.Range(9, 3).Select(r => ws.Cell(r, 37).GetString()));
        // An empty row 12 shows that exactly three homepass rows were written.
        Assert.True(ws.Cell(12, 37).IsEmpty());
        Assert.All(Enumerable.Range(9, 3), r =>
        {
            Assert.StartsWith("JLN. TJILIK RIWUT", ws.Cell(r, 12).GetString());
            Assert.Equal("PALANGKA RAYA", ws.Cell(r, 14).GetString());
            Assert.Equal("TJILIK RIWUT", ws.Cell(r, 31).GetString());
        });
    }

    [Fact]
    public void GenerateNumbersSheetsOfLongFdtIdsAndWritesBothCoresOfAOneHomeFat()
    {
        // Two FDTs whose ids agree in their first 31 characters, each with one FAT serving one home.
        var d = new DrawingData();
        foreach (var (n, y) in new[] { (1, 0), (2, 100) })
        {
            // The ids are 36 characters long and share "PALANGKARAYAKENANGANCLUSTERNORT", their
            // first 31 characters. Excel caps sheet names at 31, so both would truncate to the
            // same name.
            d.Fdts.Add(new FdtBlock($"PALANGKARAYAKENANGANCLUSTERNORTH-00{n}.1", new XY(-20, y), "OLT1", "F1"));
            d.Fats.Add(new FatBlock($"PALANGKARAYAKENANGANCLUSTERNORTH-00{n}.A01", new XY(0, y), $"A{n}"));
            d.FatAreas.Add(new PolylineData("FAT AREA", [new(10, y + 10), new(20, y + 10), new(20, y + 20), new(10, y + 20)]));
            d.HomepassTexts.Add(new PointText($"HP {n}", new XY(15, y + 15), $"H{n}"));
            d.Arrows.Add(new Segment(new XY(0, y), new XY(15, y + 15)));
        }
        ExportModel m = DsAssembler.Assemble(d, IdScheme.Std, "PLK");
        KmzExporter.ConvertCoordinates(m.Entities, (x, y) => new LonLat(113.92 + x * 1e-5, -2.21 + y * 1e-5));
        string kml = KmlWriter.ToXml(KmzExporter.Build(m.Entities, Preset.LoadBuiltIn("MYREP"), "PLK"));

        foreach (HpdbItValues? it in new[] { null, new HpdbItValues() })
        {
            // "PLK_HPDBTrue.xlsx" is the file for the run without It values, and
            // "PLK_HPDBFalse.xlsx" the one with them.
            string path = Path.Combine(_dir, $"PLK_HPDB{it is null}.xlsx");
            // The generator runs on its own task, so a hang fails after 30 s instead of blocking
            // the test run.
            Task run = Task.Run(() => _generator.Generate(kml, path, new HpdbOptions { RandomSeed = 1, It = it }, _ => { }));
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)), "the export hangs");
            using var wb = new XLWorkbook(path);
            if (it is null)
                Assert.Equal([XLDataType.Number, XLDataType.Number], new[] { 9, 10 }.Select(r => wb.Worksheet(1).Cell(r, 6).DataType));
            else
                Assert.Equal(["PALANGKARAYAKENANGANCLUSTERNORT", "PALANGKARAYAKENANGANCLUSTER (2)"], wb.Worksheets.Select(w => w.Name));
        }
    }

    [Fact]
    public void UpdateMancoreTwiceWritesTheBlockOnceAndKeepsTypedCells()
    {
        var request = new MancoreRequest
        {
            Path = Path.Combine(_dir, "MANCORE.xlsx"),
            FeederCores = 48,
            Fdts =
            [
                new MancoreFdt
                {
                    FdtId = "PLK-001.1", FdtPorts = 48, SfCable = "SF-01",
                    Clusters = [new MancoreCluster { Name = "Cluster 1", Fats = 2, Homepasses = 20, Splitters = [1, 2] }],
                },
            ],
        };
        Dictionary<string, string> Cells(XLWorkbook wb, string sheet) =>
            wb.Worksheet(sheet).CellsUsed().ToDictionary(c => c.Address.ToString()!, c => c.GetString());

        MancoreReport first = _generator.UpdateMancore(request);
        Dictionary<string, string> before, records;
        // The address is built as column letter plus first row. For example, column 3 and row 5
        // give "C5".
        string typed = XLHelper.GetColumnLetterFromNumber(MancoreLayout.Cluster) + MancoreLayout.FirstRow;
        using (var wb = new XLWorkbook(request.Path))
        {
            before = Cells(wb, "FEEDER - 48");
            records = Cells(wb, MancoreWriter.RecordSheet);
            // This stands for a user typing over the cluster name that the first run wrote.
            wb.Worksheet("FEEDER - 48").Cell(typed).Value = "KENANGAN RW 02";
            wb.Save();
        }
        MancoreReport second = _generator.UpdateMancore(request);

        // The first run keeps nothing. The second keeps the one typed cell and writes one cell
        // fewer than the first.
        Assert.Equal((0, 1, first.Written - 1), (first.Kept, second.Kept, second.Written));
        Assert.Equal("Cluster 1", before[typed]);
        using var after = new XLWorkbook(request.Path);
        before[typed] = "KENANGAN RW 02";
        // Only the typed cell may differ. An unchanged record sheet shows the block was written
        // once.
        Assert.Equal(before, Cells(after, "FEEDER - 48"));
        Assert.Equal(records, Cells(after, MancoreWriter.RecordSheet));
    }

    [Fact]
    public void FillBoqWritesTheQuantitiesIntoACopyOfTheTemplate()
    {
        // The shipped template, as KJTBOQ uses it.
        var ds = new DsBoq { OltName = "OLT PLK", Cluster = "Kenangan" };
        var fdt = new BoqFdt { Num = 1, Id = "PLK-001.1", Sling = 120, Capacity = "48C", Homepass = 12 };
        fdt.Lines.Add(new BoqLine { Letter = "A", Type = "24C/2T", Fats = 2, Route = 350, Length = 430 });
        ds.Fdts.Add(fdt);
        BoqFillRequest request = BoqLayout.Ds(ds, []);
        // The formula cell is recorded now to check its formula after filling.
        string roundUp = request.RoundUp[0];
        request.Template = Path.Combine(AppContext.BaseDirectory, "Resources", "ZalmerelBoq.xlsx");
        request.Output = Path.Combine(_dir, "PLK-BOQ.xlsx");
        request.Replace = BoqLayout.Placeholders(ds.Cluster);
        _generator.FillBoq(request);

        using var wb = new XLWorkbook(request.Output);
        IXLWorksheet bom = wb.Worksheet(BoqLayout.Bom), cluster = wb.Worksheet(BoqLayout.Cluster);
        // 2 and 120 come from the line's Fats and the FDT's Sling.
        Assert.Equal(("FDT 1", 2d, 120d, 1d), (bom.Cell("D1").GetString(), bom.Cell("D36").GetDouble(),
            bom.Cell("D15").GetDouble(), bom.Cell("D30").GetDouble()));
        Assert.StartsWith("ROUNDUP(", bom.Cell(roundUp).FormulaA1);
        // The cluster "Kenangan" comes out upper-cased, both on its own and inside the title.
        Assert.Equal(("OLT PLK", "KENANGAN", "BoQ NRO (KENANGAN)"),
            (cluster.Cell("O2").GetString(), cluster.Cell("O3").GetString(), cluster.Cell("A1").GetString()));
        using var template = new XLWorkbook(request.Template);
        // The template's O3 stays empty, which shows the fill wrote to a copy.
        Assert.True(template.Worksheet(BoqLayout.Cluster).Cell("O3").IsEmpty());
    }
}
