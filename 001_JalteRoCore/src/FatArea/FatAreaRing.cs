using System.Collections.Generic;

using JalteRo.Core.Export;

namespace JalteRo.Core.FatArea;

// The outline of one FAT AREA, with the handle of the entity it was read from ("" when unknown).
public sealed record FatAreaRing( List<XY> Ring, string Handle = "" );
