/*
 * Which cloud files the add-in offers: transfer packages sent from the phone, files the app marked
 * for ArcGIS, and any file whose extension is a format the importer reads.
 */
namespace ZallaNor.ArcGISPro.Services;

public static class CloudFileRules
{
    private static readonly HashSet<string> LayerExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".zip", ".dason", ".json", ".geojson", ".shp", ".kml", ".kmz", ".gpkg", ".tif", ".tiff", ".asc" };

    /// <summary>The metadata "tipo" of a package sent from the phone.</summary>
    public static bool IsTransfer(string? type) => string.Equals(type, "transferencia", StringComparison.OrdinalIgnoreCase);

    public static bool IsLayerFile(string? type, string? destination, string name) =>
        IsTransfer(type)
        || string.Equals(destination, "arcgis", StringComparison.OrdinalIgnoreCase)
        || LayerExtensions.Contains(Path.GetExtension(name));
}
