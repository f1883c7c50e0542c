/*
 * Drives the add-in end to end, as the host does. Config.daml is read through
 * FrameworkApplication.LoadAddIn, and the module it declares starts the bridge. JSON lines are
 * sent to the bridge's TCP port, and FrameworkApplication.Close unloads everything afterwards.
 * Tests that need cloud commands sign in first and sign out before unloading, so each test leaves
 * the add-in unloaded and signed out for the next.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ArcGIS.Desktop.Framework;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another; these share static state (the loaded
/// modules, AddinRuntime.Current and the fixed AddinRuntime.Port), so running them in parallel
/// would make them clash.
/// </summary>
[Collection("Nube")]
public sealed class AddinTests
{
    [Fact]
    public void TheHostLoadsTheModuleFromConfigDamlWhichStartsAndStopsTheBridge()
    {
        var assembly = typeof(AddinRuntime).Assembly;
        var daml = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml");

        // LoadAddIn returns the ids of the insertModule elements in document order, so this also
        // checks that Config.daml declares exactly one module.
        Assert.Equal(new[] { "ZallaNor_Module" }, FrameworkApplication.LoadAddIn(daml, assembly));
        try
        {
            Assert.True(AddinRuntime.Current.IsListening);
            Assert.Equal(AddinRuntime.Current.Token, File.ReadAllText(Path.Combine(AddinRuntime.Current.DataDirectory, "bridge-token.txt")));
        }
        finally
        {
            FrameworkApplication.Close();
        }
        // Checked after the finally block, so it shows that unloading the module stopped the
        // listener.
        Assert.False(AddinRuntime.Current.IsListening);
    }

    [Fact]
    public async Task TheBridgeAnswersOnlyRequestsWithItsTokenAndAsksForSignInBeforeCloudCommands()
    {
        Start();
        try
        {
            var token = AddinRuntime.Current.Token;
            // A wrong token and a missing one both get UNAUTHORIZED, even for the harmless ping
            // command.
            Assert.Equal("UNAUTHORIZED", (await SendAsync(new { token = "otro", command = "ping" })).GetProperty("code").GetString());
            Assert.Equal("UNAUTHORIZED", (await SendAsync(new { command = "ping" })).GetProperty("code").GetString());
            Assert.Equal("success", (await SendAsync(new { token, command = "ping" })).GetProperty("status").GetString());
            Assert.False((await SendAsync(new { token, command = "zallanor_status" })).GetProperty("data").GetProperty("connected").GetBoolean());
            Assert.Equal("LOGIN_REQUIRED", (await SendAsync(new { token, command = "zallanor_list_cloud" })).GetProperty("code").GetString());
        }
        finally
        {
            FrameworkApplication.Close();
        }
    }

    [Fact]
    public async Task TheBridgeSelectsOnlyElementsNamedOnceInAnExistingLayout()
    {
        var token = await StartSignedInAsync();
        try
        {
            // Título is named twice, but the reply is expected to list it once, so duplicate names
            // in the request collapse.
            var selected = await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Diseño", elements = new[] { "Título", "Título" } } });
            Assert.Equal("Título", Assert.Single(selected.GetProperty("data").GetProperty("selected").EnumerateArray()).GetString());
            // The stub layout holds two elements named Texto, so a name matching more than one
            // element is reported as not found rather than selecting both.
            Assert.Equal("ELEMENT_NOT_FOUND", (await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Diseño", elements = new[] { "Texto" } } })).GetProperty("code").GetString());
            Assert.Equal("LAYOUT_NOT_FOUND", (await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Otro", elements = new[] { "Título" } } })).GetProperty("code").GetString());
        }
        finally
        {
            await StopAsync();
        }
    }

    [Fact]
    public async Task TheStartPreparesTheConnectorsPythonAndPointsClaudeAtIt()
    {
        Start();
        try
        {
            var config = AddinRuntime.ClaudeConfigPaths()[0];
            // Polls for up to 600 × 100 ms, that is 60 seconds, because the config is written
            // after LoadAddIn has already returned.
            for (var wait = 0; wait < 600 && !File.Exists(config); wait++) await Task.Delay(100);
            var command = JsonDocument.Parse(File.ReadAllText(config)).RootElement.GetProperty("mcpServers").GetProperty("arcgis_pro_v2").GetProperty("command").GetString()!;
            Assert.Equal(Path.Combine(AddinRuntime.Current.DataDirectory, "python", "bin", "python"), command);
            Assert.True(File.Exists(command));
            // The char 'x' in a JsonObject is expected to compare equal to the string "x" parsed
            // from text.
            Assert.True(Net6Compat.DeepEquals(new JsonObject { ["a"] = 'x' }, JsonNode.Parse("""{"a":"x"}""")));
        }
        finally
        {
            FrameworkApplication.Close();
        }
    }

    [Fact]
    public async Task ClaudesChangesThroughTheBridgeAreRecordedInItsActivity()
    {
        var layer = Path.Combine(Directory.CreateTempSubdirectory("zallanor-capa").FullName, "caminos.geojson");
        File.WriteAllText(layer, """{"type":"FeatureCollection","features":[]}""");
        var log = AddinRuntime.Current.ActivityLogPath;
        // Counts the existing lines so that only lines written during this test are checked at the
        // end.
        var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        var token = await StartSignedInAsync();
        try
        {
            Assert.Equal("success", (await SendAsync(new { token, command = "add_vector_layer", @params = new { path = layer, name = "Caminos" } })).GetProperty("status").GetString());
            Assert.Equal("NOT_FOUND", (await SendAsync(new { token, command = "add_vector_layer", @params = new { path = layer + ".no" } })).GetProperty("code").GetString());
        }
        finally
        {
            await StopAsync();
        }
        // Exactly one new line is expected, so the failed NOT_FOUND call must leave no entry in
        // the activity log.
        Assert.EndsWith("add_vector_layer success: capa Caminos añadida al mapa Mapa", Assert.Single(File.ReadAllLines(log).Skip(before)));
    }

    [Fact]
    public async Task ApplySymbologyRunsInsideTheHostOnALayerOfTheActiveMap()
    {
        var folder = Directory.CreateTempSubdirectory("zallanor-simbologia").FullName;
        var lyrx = Path.Combine(folder, "parcelas.lyrx");
        // The content does not matter; the stub LayerFactory only requires that a file exists at
        // the path.
        File.WriteAllText(lyrx, "{}");
        var token = await StartSignedInAsync();
        try
        {
            // Runs on QueuedTask, the host's worker queue, to create a layer named Parcelas in the
            // active map before the bridge is asked to style it.
            await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run(() => ArcGIS.Desktop.Mapping.LayerFactory.Instance.CreateLayer(new Uri(lyrx), ArcGIS.Desktop.Mapping.MapView.Active!.Map, -1, "Parcelas"));
            Assert.Equal("success", (await SendAsync(new { token, command = "apply_symbology", @params = new { layer = "Parcelas", lyrx_path = lyrx } })).GetProperty("status").GetString());
            var unknown = await SendAsync(new { token, command = "apply_symbology", @params = new { layer = "Otra", lyrx_path = lyrx } });
            Assert.Equal("CODE_FAILED", unknown.GetProperty("code").GetString());
            // The expected text is written without the accent on "unica".
            Assert.Contains("Indica el nombre exacto de una capa unica", unknown.GetProperty("message").GetString());
        }
        finally
        {
            await StopAsync();
        }
    }

    private static void Start()
    {
        var assembly = typeof(AddinRuntime).Assembly;
        // The Application constructor overwrites Current, so an instance made by an earlier test
        // is reused.
        _ = System.Windows.Application.Current ?? new System.Windows.Application();
        FrameworkApplication.LoadAddIn(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml"), assembly);
    }

    private static async Task<string> StartSignedInAsync()
    {
        Start();
        // Cloud commands answer LOGIN_REQUIRED until a session exists, as the second test shows,
        // so the sign-in comes before any of them.
        await AddinRuntime.Current.Cloud.LoginAsync("ana@example.com", "secreto-123");
        return AddinRuntime.Current.Token;
    }

    private static async Task StopAsync()
    {
        // Signing out happens before Close, while the module and its cloud client are still
        // loaded.
        await AddinRuntime.Current.Cloud.SignOutAsync();
        FrameworkApplication.Close();
    }

    private static async Task<JsonElement> SendAsync(object request)
    {
        using var client = new TcpClient();
        // Each call opens a fresh connection, writes one JSON line and reads back exactly one line
        // as the reply.
        await client.ConnectAsync("127.0.0.1", AddinRuntime.Port);
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request));
        return JsonDocument.Parse((await new StreamReader(client.GetStream()).ReadLineAsync())!).RootElement;
    }
}
