/*
 * Checks GeoJsonLayer.Parse on in-memory text: how it infers one geometry type and typed fields
 * from a feature collection, and which inputs it rejects with GeoJsonFormatException.
 */
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class GeoJsonTests
{
    [Fact]
    public void TypesFieldsAndKeepsSystemNamesFree()
    {
        var layer = GeoJsonLayer.Parse("""
            {"type":"FeatureCollection","features":[
              {"type":"Feature","geometry":{"type":"Polygon","coordinates":[[[0,0],[1,0],[1,1],[0,0]]]},"properties":{"ok":true,"n":3,"shape":"a"}},
              {"type":"Feature","geometry":{"type":"MultiPolygon","coordinates":[[[[0,0],[2,0],[2,2],[0,0]]]]},"properties":{"ok":false,"n":4.5}}]}
            """);

        // Polygon and MultiPolygon features combine into a single POLYGON layer.
        Assert.Equal("POLYGON", layer.GeometryType);
        // ok holds only booleans and becomes Short. n mixes 3 and 4.5, so it widens to Double.
        // shape is renamed shape_2 to keep a system name free.
        Assert.Equal(new[] { ("ok", GeoJsonFieldType.Short), ("n", GeoJsonFieldType.Double), ("shape_2", GeoJsonFieldType.Text) },
            layer.Fields.Select(f => (f.Name, f.Type)));
        // Values follow field order: false is stored as short 0, and the missing shape property
        // becomes null.
        Assert.Equal(new object?[] { (short)0, 4.5, null }, layer.Features[1].Values);
    }

    [Theory]
    [InlineData("""{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[200,0]},"properties":{}}]}""")]
    [InlineData("""{"type":"FeatureCollection","features":[]}""")]
    [InlineData("""{"type":"FeatureCollection","crs":{"type":"name","properties":{"name":"EPSG:25830"}},"features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[0,0]},"properties":{}}]}""")]
    public void RefusesOutOfRangeEmptyAndProjectedFiles(string json) =>
        Assert.Throws<GeoJsonFormatException>(() => GeoJsonLayer.Parse(json));
}
