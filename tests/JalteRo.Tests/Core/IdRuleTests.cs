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
        Assert.Equal("?", FatNames.LineLetter("MTI-ABC-D021-S27-A03"));
        Assert.Equal("A", FatNames.LineLetter("FDT01.a01"));
        Assert.Equal("FDT01", FatNames.FdtPrefix("FDT01.a01"));
        Assert.Equal("21", FatNames.MtiFdtNumber("EXT.MTI-X.001.033-D021"));
    }
}
