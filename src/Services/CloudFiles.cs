/*
 * Models a remote file as an immutable record whose package, layer and project details are
 * recomputed from optional JSON metadata on each read.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZallaNor.ArcGISPro.Services;

public sealed record CloudFile(
    string Id, string Name, string DownloadUrl, long Size, string Sha256, string ProjectId,
    string ContentType, JsonElement? Extras = null) {
  public bool IsTransferPackage => CloudFileRules.IsTransfer(CloudMetadata.Text(Extras, "tipo"));
  public bool IsLayerFile => CloudFileRules.IsLayerFile(CloudMetadata.Text(Extras, "tipo"), CloudMetadata.Text(Extras, "destino"), Name);
  public string? ProjectName => CloudMetadata.Text(Extras, "proyecto");
}

internal static class CloudMetadata {
  /// <summary>
  /// Yields null unless the metadata is a JSON object holding the named property as a string, so a
  /// missing key or a numeric value reads as absent.
  /// </summary>
  internal static string? Text(JsonElement? value, string name) => value is JsonElement v && v.ValueKind == JsonValueKind.Object &&
    v.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
}
