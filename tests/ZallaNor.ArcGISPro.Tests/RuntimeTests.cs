using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class RuntimeTests
{
    private static readonly LayerSource[] Sources =
    {
        new("a.geojson", "Pozos", "geojson"), new("b.geojson", "Rios", "geojson"), new("c.geojson", "Rios", "geojson")
    };

    [Fact]
    public void SelectsPreviewLayersByIdOrByAUniqueName()
    {
        Assert.Equal(new[] { Sources[1], Sources[0] },
            AddinRuntime.ResolveSelectedLayers(Sources, new[] { "capa_2", "Pozos", "capa_1" }));
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.ResolveSelectedLayers(Sources, new[] { "Rios" }));
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.ResolveSelectedLayers(Sources, new[] { "capa_4" }));
    }

    [Fact]
    public void KeepsTheBridgeTokenAndThePermissionsOnDisk()
    {
        var runtime = AddinRuntime.Current;
        var token = File.ReadAllText(Path.Combine(runtime.DataDirectory, "bridge-token.txt"));
        Assert.Equal(runtime.Token, token);
        Assert.Matches("^[0-9A-Fa-f]{64}$", token);

        runtime.SetClaudePermissions(false, true);
        Assert.Equal((false, true), runtime.ClaudePermissions);
        runtime.SetClaudePermissions(true, true);
    }
}
