using System.Text.Json.Serialization;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>Where an import is written: the project, the map and the geodatabase.</summary>
public sealed record ImportDestination(
    [property: JsonPropertyName("project_path")] string ProjectPath,
    [property: JsonPropertyName("map_name")] string MapName,
    [property: JsonPropertyName("geodatabase_path")] string GeodatabasePath);
