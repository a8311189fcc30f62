using JalteRo.Core.Ids;
using JalteRo.Profiles;
using JalteRo.Settings;

namespace JalteRo.Tests.Profiles;

public class ToolProfileTests
{
    [Fact]
    public void FormatPoleFillsEveryPlaceholder()
    {
        var p = new ToolProfile();
        // FDTPREFIX is the FDT id before its dot, and N pads to 3 digits, so 7 gives 007.
        Assert.Equal("GEBER.P007", p.FormatPole("{FDTPREFIX}.P{N}", 7, 59, 1, "GEBER.059"));
        // S pads to 2 digits, and FDTID is the whole id.
        Assert.Equal("SIT-KAP-D06-S02-012", p.FormatPole("{FDTID}-S{S}-{N}", 12, 6, 2, "SIT-KAP-D06"));
        p.PoleNumberDigits = 4;
        // With 4 digits, N gives 0005 and FDT pads to 2; an id without a dot is its own prefix.
        Assert.Equal("P03-0005 X", p.FormatPole("P{FDT}-{N} {FDTPREFIX}", 5, 3, 1, "X"));
    }

    [Fact]
    public void JsonRoundTripKeepsEveryValueAndTheWindowFindsEveryField()
    {
        var p = ToolProfile.Obritec();
        p.Scheme = SchemeChoice.Mti;
        p.PoleTextPlacement = PoleTextPlacement.BelowPole;
        p.HomepassFit = false;
        p.SisirSplitterOutputs = 8;
        p.MaxDropLength = 123.5;
        p.SlingLayers = "SLING, SLING 2";
        p.PoleVisibility["POLE 7-4"] = "7M";

        var back = ToolProfile.FromJson(p.ToJson())!;
        Assert.Equal(p.ToJson(), back.ToJson());
        Assert.Equal(IdScheme.Mti, back.FixedScheme);
        // The layer list is split on commas and trimmed.
        Assert.Equal(["SLING", "SLING 2"], back.SlingLayerList);
        Assert.Equal("7M", back.PoleVisibility["POLE 7-4"]);
        // A field the JSON lacks keeps its MYREP value.
        Assert.Equal("FDT", ToolProfile.FromJson("{\"Name\":\"X\"}")!.FdtLayer);
        Assert.Equal(["MYREP", "OBRITEC"], ToolProfile.BuiltIns().Select(b => b.Name));

        // Every field the window lists must name a writable ToolProfile property; a failure
        // reports that property's name.
        foreach (var (_, prop, _, _) in ProfileFields.All)
            Assert.True(typeof(ToolProfile).GetProperty(prop)?.CanWrite == true, prop);
    }
}
