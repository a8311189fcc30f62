namespace JalteRo.Core.Drawing;

/// <summary>
/// What an imported placemark is drawn as. Saved by name in the import mapping.
/// Point, Text, Block and BlockText draw points; the polylines draw lines and areas.
/// </summary>
public enum DrawAs { Point, Text, Block, BlockText, Polyline, ClosedPolyline }
