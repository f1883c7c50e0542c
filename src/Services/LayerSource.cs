/*
 * One loadable layer found in a package or a cloud project: its file, display name and kind
 * ("geojson", "raster", "vector" or a package format), the project it belongs to, the key of its
 * source inside the project and, for GeoJSON, its geometry type.
 */
namespace ZallaNor.ArcGISPro.Services;

public sealed record LayerSource(
    string Path, string Name, string Kind, string? ProjectName = null, string? SourceKey = null,
    string? Geometry = null);

/// <summary>What an import does with a layer whose source is already in the map.</summary>
public enum DuplicateImportBehavior { Skip, ReplaceExisting, Copy }

/// <summary>Short labels shown beside each layer in the pane.</summary>
public static class LayerKind
{
    public static string Label(string kind, string? geometry) => kind switch
    {
        "geojson" => geometry switch
        {
            "POINT" => "Puntos",
            "MULTIPOINT" => "Multipuntos",
            "POLYLINE" => "Líneas",
            "POLYGON" => "Polígonos",
            _ => "GeoJSON"
        },
        "raster" => "Ráster",
        _ => kind.ToUpperInvariant()
    };
}
