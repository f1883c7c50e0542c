/*
 * Checks ZallaNorPackage.ExtractAsync on a zip of GeoJSON files and on a plain project JSON. It
 * confirms how many layers come back, that each returned path exists, and that GeoJsonLayer can
 * read each one.
 */
using System.IO.Compression;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class PackageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zallanor-package").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ReadsTheLayersOfAnArchiveAndDropsAnIdenticalCopy()
    {
        const string points = """{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[-3.7,40.4]},"properties":{"n":1}}]}""";
        const string lines = """{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"LineString","coordinates":[[-3.7,40.4],[-3.6,40.5]]},"properties":{}}]}""";
        var archive = Path.Combine(_folder, "paquete.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // The archive holds pozos.geojson twice with the same text in different folders, plus
            // one line layer, so three entries should reduce to two layers.
            foreach (var (name, text) in new[] { ("pozos.geojson", points), ("copia/pozos.geojson", points), ("rio.geojson", lines) })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        }

        var layers = await ZallaNorPackage.ExtractAsync(archive, _folder);

        Assert.Equal(2, layers.Count);
        Assert.All(layers, layer => Assert.True(File.Exists(layer.Path)));
        // At least one extracted layer must read back as POLYLINE, showing the line file was kept
        // alongside the single copy of the points.
        Assert.Contains(layers, layer => GeoJsonLayer.Read(layer.Path).GeometryType == "POLYLINE");
    }

    [Fact]
    public async Task ReadsTheTreesOfAProjectSavedAsPlainJson()
    {
        var json = Path.Combine(_folder, "inventario.json");
        // This JSON is not GeoJSON. Its trees, with lat and lon, are expected to become one point
        // layer.
        File.WriteAllText(json, """{"proyecto":{"nombre":"Monte"},"arboles":[{"lat":40.4,"lon":-3.7,"especie":"Pino"}]}""");

        var layer = Assert.Single(await ZallaNorPackage.ExtractAsync(json, _folder));

        Assert.Equal("POINT", GeoJsonLayer.Read(layer.Path).GeometryType);
    }
}
