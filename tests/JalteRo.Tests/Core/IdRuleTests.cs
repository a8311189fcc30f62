using JalteRo.Core.Ids;

namespace JalteRo.Tests.Core;

public class IdRuleTests
{
    [Fact]
    public void FatNamesSplitStdAndMtiIdsIntoFdtPrefixAndLine()
    {
        Assert.Equal("B", FatNames.LineLetter("MTI-ABC-D021-S2-A03"));
        Assert.Equal("S2-A03", FatNames.ShortName("MTI-ABC-D021-S2-A03"));
        Assert.Equal("MTI-ABC-D021", FatNames.FdtPrefix("MTI-ABC-D021-S2-A03"));
        // S2 maps to line B, while S27 yields "?".
        Assert.Equal("?", FatNames.LineLetter("MTI-ABC-D021-S27-A03"));
        // A lower-case line letter is returned in upper case.
        Assert.Equal("A", FatNames.LineLetter("FDT01.a01"));
        Assert.Equal("FDT01", FatNames.FdtPrefix("FDT01.a01"));
        Assert.Equal("21", FatNames.MtiFdtNumber("EXT.MTI-X.001.033-D021"));
    }

    [Fact]
    public void IdParserReadsFdtNumberAndLineFromStdAndMtiIds()
    {
        Assert.Equal(18, IdParser.ParseFdtNumber("VRZ-018.1", IdScheme.Std));
        Assert.Equal(new FatIdParts("VRZ-018", "A", "01"), IdParser.ParseFatId("VRZ-018.A01", IdScheme.Std));
        Assert.Equal(21, IdParser.ParseFdtNumber("MTI-ABC-D021", IdScheme.Mti));
        Assert.Equal(new FatIdParts("MTI-ABC-D021", "B", "03"), IdParser.ParseFatId("MTI-ABC-D021-S2-A03", IdScheme.Mti));
        Assert.Equal(MtiPoleKind.Feeder, IdParser.GetMtiPoleKind("ABC-X-F01-P007"));
        Assert.Equal(5, IdParser.ParsePoleSequence("SIT-KAP-D06-S01-A05", IdScheme.Mti));
        // One MTI-shaped id among Std ones is enough for Mti.
        Assert.Equal(IdScheme.Mti, IdParser.DetectScheme(["SIT-KAP-D02", "VRZ-018.1"]));
        // An empty list falls back to Std.
        Assert.Equal(IdScheme.Std, IdParser.DetectScheme([]));
    }
}
