using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.FatArea;

// One frontage of a house.
public sealed record HouseFront(
    XY    Front,
    XY    Along,
    XY    Outward,
    double Width,
    XY    Road);
