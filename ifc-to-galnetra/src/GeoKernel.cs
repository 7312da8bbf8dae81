/*
 * Immutable records holding site, project, map-conversion and coordinate-reference data for
 * geolocation.
 */
namespace LorviTix
{
    public sealed record GeoSiteInfo(string Name, double? RefLatitude, double? RefLongitude, double? RefElevation);
    public sealed record GeoProjectInfo(string Name, string Phase);
    /// <summary>
    /// Nullable doubles keep absent numeric values distinct from real zeros.
    /// </summary>
    public sealed record GeoMapConversionInfo(double? Eastings, double? Northings, double? OrthogonalHeight, double? XAxisAbscissa, double? XAxisOrdinate, double? Scale);
    public sealed record GeoCrsInfo(string Name, string GeodeticDatum, double? MapUnitToMetres);
}
