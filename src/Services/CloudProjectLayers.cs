/*
 * Builds the layers of a cloud project from the organization's synced entities. A project entity
 * holds its name in data.name; a feature entity holds data.projectId, data.layer, a GeoJSON
 * data.geometry and data.properties. Deleted entities carry a non-null deletedAt. PrepareAsync
 * writes one GeoJSON file per layer and geometry family into a new folder and returns them as
 * layer sources, typed by GeoJsonLayer.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZallaNor.ArcGISPro.Services;

internal static class CloudProjectLayers
{
    public static bool IsCurrent(JsonElement entity) =>
        entity.ValueKind == JsonValueKind.Object
        && (!entity.TryGetProperty("deletedAt", out var deleted) || deleted.ValueKind == JsonValueKind.Null);

    public static string ProjectName(JsonElement project) =>
        Text(project, "name") is { Length: > 0 } name ? name.Trim() : CloudMetadata.Text(project, "id") ?? "";

    public static async Task<IReadOnlyList<LayerSource>> PrepareAsync(string projectId, string projectName,
        IReadOnlyList<JsonElement> features, string outDirectory, CancellationToken cancellationToken)
    {
        var groups = features
            .Where(f => IsCurrent(f) && Text(f, "projectId") == projectId && Data(f)?.TryGetProperty("geometry", out var g) == true && g.ValueKind == JsonValueKind.Object)
            .GroupBy(f => (Layer: Text(f, "layer") ?? "Capa", Family: Family(Data(f)!.Value.GetProperty("geometry"))))
            .OrderBy(g => g.Key.Layer, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.Key.Family, StringComparer.Ordinal);
        var folder = Path.Combine(outDirectory, "proyecto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var layers = new List<LayerSource>();
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var collection = new JsonObject
            {
                ["type"] = "FeatureCollection",
                ["features"] = new JsonArray(group.Select(f => (JsonNode)new JsonObject
                {
                    ["type"] = "Feature",
                    ["geometry"] = JsonNode.Parse(Data(f)!.Value.GetProperty("geometry").GetRawText()),
                    ["properties"] = Data(f)!.Value.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object
                        ? JsonNode.Parse(p.GetRawText()) : new JsonObject()
                }).ToArray())
            };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(collection);
            var geometry = GeoJsonLayer.Parse(bytes).GeometryType;
            var name = group.Key.Layer + (groups.Count(g => g.Key.Layer == group.Key.Layer) > 1 ? " " + group.Key.Family : "");
            var path = Path.Combine(folder, $"{layers.Count + 1:00}_{string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))}.geojson");
            await File.WriteAllBytesAsync(path, bytes, cancellationToken);
            layers.Add(new LayerSource(path, name, "geojson", projectName, group.Key.Layer, geometry));
        }
        return layers;
    }

    private static JsonElement? Data(JsonElement entity) =>
        entity.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object ? data : null;

    private static string? Text(JsonElement entity, string name) => CloudMetadata.Text(Data(entity), name);

    private static string Family(JsonElement geometry) => CloudMetadata.Text(geometry, "type") switch
    {
        "Point" => "puntos",
        "MultiPoint" => "multipuntos",
        "LineString" or "MultiLineString" => "líneas",
        _ => "polígonos"
    };
}
