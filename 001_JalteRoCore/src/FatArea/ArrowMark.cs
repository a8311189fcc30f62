namespace JalteRo.Core.FatArea;

/// <summary>
/// Why a planned arrow is worth checking, mildest first: a sort by mark puts the worst last.
/// </summary>
public enum ArrowMark { None, Long, Crossed, Far }
