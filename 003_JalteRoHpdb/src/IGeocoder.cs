namespace JalteRo.Hpdb;

/// <summary>Reverse geocoding: the address parts at a coordinate.</summary>
public interface IGeocoder
{
    /// <summary>The address at the coordinate, or null when the lookup fails.</summary>
    Address? GetFullAddress(double latitude, double longitude);
}
