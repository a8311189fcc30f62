/*
 * Tests the route-renumbering logic on in-memory geometry. RouteRenumber.Plan walks the route
 * segments outward from the FDT: it names the NEW poles with the given formatter and renumbers the
 * FATs on the route segment by segment. AutoPolePlanner orders blocks along a route part, and
 * NumberFats attaches each FAT to its nearest pole. FatOf and PoleOf match an ID to an FDT under
 * the Std and Mti schemes, and SlingOwner picks the cable a sling belongs to.
 */
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Poles;

namespace JalteRo.Tests.Core;

public class RouteRenumberTests
{
    /// <summary>
    /// FDT at the origin. Segment 1 runs east to (30,0) but is drawn from its far end; segment 2
    /// runs north from (30,0). NEW poles at x 10 and 20 and on segment 2, an EXISTING pole at x 15.
    /// FATs at the pole (20,0), at the end pole (30,20), and one beside a pole off the route.
    /// </summary>
    [Fact]
    public void PlanNumbersNewPolesFromTheFdtOutwardAndFatsPerSegment()
    {
        PoleBlockInfo New(string id, double x, double y) => new(id, new XY(x, y), PoleKind.New);
        var blocks = new List<PoleBlockInfo>
        {
            New("n20", 20, 0), New("n10", 10, 0), new("e15", new XY(15, 0), PoleKind.Existing),
            New("n30b", 30, 20), New("n30a", 30, 10), New("off", 100, 100),
        };
        // This list runs from (30,0) back to the origin, so the walk must reverse it to start at
        // the FDT.
        var seg1 = new List<XY> { new(30, 0), new(20, 0), new(15, 0), new(10, 0), new(0, 0) };
        var seg2 = new List<XY> { new(30, 0), new(30, 10), new(30, 20) };
        var fats = new List<FatInfo>
        {
            new("f-end", "VRZ-018.A07", new XY(30.5, 20)),
            new("f-off", "VRZ-018.A01", new XY(100.5, 100)),
            new("f-20", "OTHER.B02", new XY(20, 0.5)),
        };

        // The numbering starts from 5, as the names P01-005 onward show.
        var plan = RouteRenumber.Plan(new XY(0, 0), [seg1, seg2], blocks, [], [seg1, seg2], fats, IdScheme.Std,
            "VRZ-018.1", (s, n) => $"P{s:00}-{n:000}", 5, 1, 0.5, 2);

        // The numbers carry on across segments (5, 6, then 7, 8) while the segment prefix changes
        // from 01 to 02.
        Assert.Equal(["P01-005", "P01-006", "P02-007", "P02-008"], plan.Poles.Select(p => p.Name));
        Assert.Equal(["n10", "n20", "n30a", "n30b"], plan.Poles.Select(p => p.Block.Id));
        Assert.Equal([(1, 5), (1, 6), (2, 7), (2, 8)], plan.Poles.Select(p => (p.Segment, p.Number)));
        // The EXISTING pole is walked in its place but keeps its name and takes no number.
        Assert.Equal(["n10", "e15", "n20", "n30a", "n30b"], plan.Walked.Select(b => b.Id));
        // Each segment's FATs start at 01; the FAT off the route keeps its ID.
        Assert.Equal([("f-20", "VRZ-018.A01"), ("f-end", "VRZ-018.B01")], plan.Fats.Select(f => (f.Fat.Key, f.NewId)));
    }

    [Fact]
    public void WithoutTrueOrderABlockAtTheSecondVertexComesAfterOneAtTheFirst()
    {
        var atSecond = new PoleBlockInfo("second", new XY(10, 0), PoleKind.New);
        var atFirst = new PoleBlockInfo("first", new XY(0, 0), PoleKind.New);
        // The name formatter uses only the number, so the expected names are P1 and P2.
        var planner = new AutoPolePlanner([atSecond, atFirst], [], [], (_, n, _) => $"P{n}", 1, 1, true, true);

        // The FDT at (-5,0) lies before the first vertex, so the walk starts at (0,0).
        var plan = planner.Plan(new XY(-5, 0), [new RoutePart([new(0, 0), new(10, 0), new(20, 0)], 1)]);

        // The blocks were passed second-first, yet they come out in vertex order.
        Assert.Equal([("first", "P1"), ("second", "P2")], plan.Select(l => ((string)l.Block.Id, l.Name)));
    }

    [Fact]
    public void AFatBelongsToItsNearestPoleEvenWhenAWalkedPoleIsWithinTheRadius()
    {
        var walkedPole = new PoleBlockInfo("a", new XY(0, 0), PoleKind.New);
        var otherPole = new PoleBlockInfo("b", new XY(3, 0), PoleKind.New);
        var fats = new List<FatInfo> { new("near-b", "X", new XY(2, 0)), new("at-a", "X", new XY(0, 1)) };

        // Only pole a was walked, on segment 2. near-b is 1 from pole b and 2 from pole a, so it
        // belongs to b and gets no number.
        var numbered = RouteRenumber.NumberFats([(walkedPole, 2)], [walkedPole, otherPole], fats,
            IdScheme.Mti, "SIT-KAP-D06", 5);

        var fat = Assert.Single(numbered);
        // at-a is 1 from pole a, so it takes segment 2 and FAT number 1 in the Mti ID.
        Assert.Equal(("at-a", "SIT-KAP-D06-S02-A01", 2, 1), (fat.Fat.Key, fat.NewId, fat.Segment, fat.Number));
    }

    [Fact]
    public void FatAndPoleIdsAreTheFdtsWhenTheirFdtPartMatches()
    {
        Assert.True(RouteRenumber.FatOf("vrz-018.a03", "VRZ-018.1", IdScheme.Std));
        Assert.False(RouteRenumber.FatOf("VRZ-019.A03", "VRZ-018.1", IdScheme.Std));
        // The FDT part alone, with no FAT part after it, is not a FAT ID.
        Assert.False(RouteRenumber.FatOf("VRZ-018", "VRZ-018.1", IdScheme.Std));
        Assert.True(RouteRenumber.PoleOf("MR.VRZ-018.P004", "VRZ-018.1", IdScheme.Std));
        Assert.False(RouteRenumber.PoleOf("MR.VRZ-019.P004", "VRZ-018.1", IdScheme.Std));

        // An ID built by FatId is recognised again by FatOf.
        Assert.True(RouteRenumber.FatOf(RouteRenumber.FatId(IdScheme.Mti, "SIT-KAP-D06", 1, 1), "SIT-KAP-D06", IdScheme.Mti));
        Assert.True(RouteRenumber.PoleOf("SIT-KAP-D06-S01-001", "SIT-KAP-D06", IdScheme.Mti));
        // The FDT part F01 differs from D06.
        Assert.False(RouteRenumber.PoleOf("SIT-KAP-F01-P007", "SIT-KAP-D06", IdScheme.Mti));
    }

    [Fact]
    public void ACrossSlingIsOwnedByTheCableAtItsFirstEnd()
    {
        var a = new List<XY> { new(0, 0), new(10, 0) };
        var b = new List<XY> { new(0, 10), new(10, 10) };

        // The first end (10,10) lies on cable b, so b owns the sling.
        Assert.Same(b, RouteRenumber.SlingOwner([new(10, 10), new(10, 0)], [a, b], 1));
        // The first end touches no cable, so the second end, on cable a, decides.
        Assert.Same(a, RouteRenumber.SlingOwner([new(50, 50), new(10, 0)], [a, b], 1));
        // Neither end touches a cable, so there is no owner.
        Assert.Null(RouteRenumber.SlingOwner([new(50, 50), new(60, 60)], [a, b], 1));
    }
}
