/*
 * Checks AddinRuntime: selecting preview layers by generated id or by name, keeping the bridge
 * token and Claude permissions on disk, and the start-up install of the bundled QGIS plugin into
 * the profile that the module initializer created.
 */
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class RuntimeTests
{
    /// <summary>
    /// Two sources share the name Rios, so looking them up by that name is ambiguous.
    /// </summary>
    private static readonly LayerSource[] Sources =
    {
        new("a.geojson", "Pozos", "geojson"), new("b.geojson", "Rios", "geojson"), new("c.geojson", "Rios", "geojson")
    };

    [Fact]
    public void SelectsPreviewLayersByIdOrByAUniqueName()
    {
        // capa_N ids are 1-based positions: capa_2 is b (Rios) and capa_1 is a (Pozos). Naming
        // Pozos and capa_1 both selects a, and it appears once, so the result keeps the order of
        // first mention without duplicates.
        Assert.Equal(new[] { Sources[1], Sources[0] },
            AddinRuntime.ResolveSelectedLayers(Sources, new[] { "capa_2", "Pozos", "capa_1" }));
        // An ambiguous name and an id past the last source both throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.ResolveSelectedLayers(Sources, new[] { "Rios" }));
        Assert.Throws<InvalidOperationException>(() => AddinRuntime.ResolveSelectedLayers(Sources, new[] { "capa_4" }));
    }

    [Fact]
    public void KeepsTheBridgeTokenAndThePermissionsOnDisk()
    {
        var runtime = AddinRuntime.Current;
        var token = File.ReadAllText(Path.Combine(runtime.DataDirectory, "bridge-token.txt"));
        Assert.Equal(runtime.Token, token);
        // 64 hex characters, which is 32 bytes written as hex.
        Assert.Matches("^[0-9A-Fa-f]{64}$", token);

        runtime.SetClaudePermissions(false, true);
        Assert.Equal((false, true), runtime.ClaudePermissions);
        // AddinRuntime.Current is shared by other tests, so both permissions are set back to true.
        runtime.SetClaudePermissions(true, true);
    }

    [Fact]
    public async Task TheStartInstallsTheBundledQgisPluginInEachProfileAndEnablesIt()
    {
        var log = Path.Combine(AddinRuntime.Current.DataDirectory, "complemento.log");
        // The install runs in the background after start-up. The test polls the log up to 300
        // times at 100 ms, about 30 seconds, waiting for the QGIS line.
        for (var wait = 0; wait < 300 && !(File.Exists(log) && File.ReadAllText(log).Contains("QGIS:")); wait++) await Task.Delay(100);
        var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QGIS", "QGIS3", "profiles", "default");

        // Only the single default profile exists, so the log reports one new profile.
        Assert.Contains("QGIS: 1 perfiles nuevos", File.ReadAllText(log));
        Assert.Contains("name=ZallaNor", File.ReadAllText(Path.Combine(profile, "python", "plugins", "zallanor", "metadata.txt")));
        Assert.Contains("zallanor=true", File.ReadAllText(Path.Combine(profile, "QGIS", "QGIS3.ini")));
        // The customization file must still hold exactly what the module initializer wrote.
        Assert.Equal("[General]\n", File.ReadAllText(Path.Combine(profile, "QGIS", "QGISCUSTOMIZATION3.ini")));
    }
}
