/*
 * Drives ArcGisImporter through whole imports. ZallaNorPackage.ExtractAsync turns a file into
 * LayerSource entries, the importer adds them to the current project's first map, and Status reads
 * back the single result's status. The tests cover duplicate handling with Skip, ReplaceExisting
 * and Copy, recognising a layer extracted again as already imported, error and cancellation
 * reporting, and running Python through RunCodeAsync. Each test writes into its own temp folder,
 * which Dispose deletes. The map is shared across tests, so layer counts are compared with a value
 * read at the start rather than with fixed numbers.
 */
using ArcGIS.Desktop.Mapping;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zallanor-import").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Write(string name, string json)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public async Task PackageGeoJsonBecomesAFeatureClassLayerAndDuplicatesFollowTheChoice()
    {
        var file = Write("pozos.geojson", """{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[-3.7,40.4]},"properties":{"n":1}}]}""");
        // Extracting the same file twice gives a second, separate source list, as if the user
        // imported that file again.
        var sources = await ZallaNorPackage.ExtractAsync(file, _folder);
        var fresh = await ZallaNorPackage.ExtractAsync(file, _folder);
        var map = ArcGIS.Desktop.Core.Project.Current.GetItems<MapProjectItem>().First().GetMap();
        var before = map.GetLayersAsFlattenedList().Count;

        // Expected counts: the first Skip adds one layer, the second Skip adds none, and
        // ReplaceExisting swaps the existing layer so the total stays at before + 1. Copy then
        // adds one more, giving before + 2.
        var first = await ArcGisImporter.ImportManyAsync(sources, DuplicateImportBehavior.Skip, null, default);
        var again = await ArcGisImporter.ImportManyAsync(fresh, DuplicateImportBehavior.Skip, null, default);
        await ArcGisImporter.ImportManyAsync(fresh, DuplicateImportBehavior.ReplaceExisting, null, default);
        Assert.Equal(before + 1, map.GetLayersAsFlattenedList().Count);
        Assert.Equal("success", Status(await ArcGisImporter.ImportManyAsync(fresh, DuplicateImportBehavior.Copy, null, default)));

        Assert.Equal("Mapa", first.Destination.MapName);
        Assert.Equal("success", Status(first));
        Assert.Equal("skipped", Status(again));
        Assert.Equal(before + 2, map.GetLayersAsFlattenedList().Count);
        // After the four runs, every source in the fresh list is reported as already imported.
        Assert.All(await ArcGisImporter.AlreadyImportedAsync(fresh), Assert.True);
        // The last layer is the copy. Its path is a feature class folder inside the geodatabase
        // the import reported, and its tabla.json records the geometry, the fields and the rows.
        var featureClass = map.GetLayersAsFlattenedList().Last().GetPath().LocalPath;
        Assert.Equal(first.Destination.GeodatabasePath, Path.GetDirectoryName(featureClass));
        var table = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(featureClass, "tabla.json"))).RootElement;
        Assert.Equal(("POINT", "n", 1), (table.GetProperty("geometry").GetString(), table.GetProperty("fields")[0].GetProperty("name").GetString(), table.GetProperty("rows").GetArrayLength()));
    }

    [Fact]
    public async Task AFileLayerFromAFreshExtractionIsRecognisedByItsIdentity()
    {
        var archive = Path.Combine(_folder, "lindes.zip");
        // A zip with one KML entry is built inline, so its extraction yields a non-GeoJSON file
        // layer.
        using (var zip = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("lindes.kml").Open()))
            writer.Write("""<kml xmlns="http://www.opengis.net/kml/2.2"><Placemark><Point><coordinates>-3.7,40.4</coordinates></Point></Placemark></kml>""");
        var first = await ArcGisImporter.ImportManyAsync(await ZallaNorPackage.ExtractAsync(archive, _folder), DuplicateImportBehavior.Skip, null, default);
        // A second extraction writes new paths, so the Skip below must match the layer by identity
        // rather than by its extracted path.
        var fresh = await ZallaNorPackage.ExtractAsync(archive, _folder);

        Assert.Equal("success", Status(first));
        Assert.Equal("skipped", Status(await ArcGisImporter.ImportManyAsync(fresh, DuplicateImportBehavior.Skip, null, default)));
        Assert.Equal(new[] { true }, await ArcGisImporter.AlreadyImportedAsync(fresh));
    }

    [Fact]
    public async Task AnInvalidGeoJsonIsReportedAsAnErrorAndAStopCancelsTheRest()
    {
        // The file mixes a point and a line, and the test expects the import of it to fail.
        var bad = new LayerSource(Write("mixto.geojson", """{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[0,0]},"properties":{}},{"type":"Feature","geometry":{"type":"LineString","coordinates":[[0,0],[1,1]]},"properties":{}}]}"""), "mixto", "geojson");
        var result = await ArcGisImporter.ImportManyAsync(new[] { bad }, DuplicateImportBehavior.Skip, null, default);
        Assert.Equal("error", Status(result));

        using var stop = new CancellationTokenSource();
        // The token is cancelled before the call, so the batch is flagged Cancelled and its only
        // item is reported as cancelled.
        stop.Cancel();
        var stopped = await ArcGisImporter.ImportManyAsync(new[] { bad }, DuplicateImportBehavior.Skip, null, stop.Token);
        Assert.True(stopped.Cancelled);
        Assert.Equal("cancelled", Status(stopped));
    }

    [Fact]
    public async Task RunsCodeWithPythonAndReportsItsFailure()
    {
        var result = Path.Combine(_folder, "resultado.txt");
        // RunCodeAsync takes Python source and an optional result file path. Serialising its
        // return value exposes the status, output and result fields. The path is inserted as a
        // JSON string literal, which Python also reads as a string.
        var ran = System.Text.Json.JsonSerializer.SerializeToElement(
            await ArcGisImporter.RunCodeAsync($"open({System.Text.Json.JsonSerializer.Serialize(result)}, 'w').write('7')\nprint('hola')", result));
        // A raised exception comes back with code CODE_FAILED and the exception text in message.
        var failed = System.Text.Json.JsonSerializer.SerializeToElement(await ArcGisImporter.RunCodeAsync("raise ValueError('mal')", null));

        Assert.Equal(("success", "hola", "7"), (ran.GetProperty("status").GetString(), ran.GetProperty("output").GetString()!.Trim(), ran.GetProperty("result").GetString()));
        Assert.Equal("CODE_FAILED", failed.GetProperty("code").GetString());
        Assert.Contains("mal", failed.GetProperty("message").GetString());
    }

    /// <summary>
    /// Assert.Single requires exactly one result per batch. The result is read through JSON, so
    /// only its serialized status field is relied on.
    /// </summary>
    private static string Status(ImportBatch batch) =>
        System.Text.Json.JsonSerializer.SerializeToElement(Assert.Single(batch.Results)).GetProperty("status").GetString()!;
}
