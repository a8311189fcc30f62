using JalteRo.Cad;

namespace JalteRo.Tests.Plugin;

public class WildcardTests
{
    [Theory]
    [InlineData("FO 24 CORE", "FO * CORE", true)]
    [InlineData("fo 24 core", "FO * CORE", true)]          // case-insensitive
    [InlineData("POLE1", "POLE?", true)]
    [InlineData("POLE12", "POLE?", false)]                // ? is one character
    [InlineData("POLE EXISTING", "FAT, POLE*", true)]     // comma-separated alternatives, spaces trimmed
    [InlineData("FATAREA", "FAT", false)]                 // the whole name must match
    [InlineData("A.B", "A?B", true)]                      // other characters are literal: . only via ?
    [InlineData("AXB", "A.B", false)]
    [InlineData("FAT", "", false)]                        // no pattern matches nothing
    [InlineData("FAT", " , ", false)]
    public void MatchesStarsQuestionMarksAndAlternatives(string value, string patterns, bool match)
        => Assert.Equal(match, Wildcard.IsMatch(value, patterns));
}
