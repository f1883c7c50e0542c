using System.Net.Sockets;
using System.Text.Json;
using ArcGIS.Desktop.Framework;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

[Collection("Nube")]
public sealed class AddinTests
{
    [Fact]
    public void TheHostLoadsTheModuleFromConfigDamlWhichStartsAndStopsTheBridge()
    {
        var assembly = typeof(AddinRuntime).Assembly;
        var daml = Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml");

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
        Assert.False(AddinRuntime.Current.IsListening);
    }

    [Fact]
    public async Task TheBridgeAnswersOnlyRequestsWithItsTokenAndAsksForSignInBeforeCloudCommands()
    {
        var assembly = typeof(AddinRuntime).Assembly;
        _ = System.Windows.Application.Current ?? new System.Windows.Application();
        FrameworkApplication.LoadAddIn(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml"), assembly);
        try
        {
            var token = AddinRuntime.Current.Token;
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
        var assembly = typeof(AddinRuntime).Assembly;
        _ = System.Windows.Application.Current ?? new System.Windows.Application();
        FrameworkApplication.LoadAddIn(Path.Combine(Path.GetDirectoryName(assembly.Location)!, "Config.daml"), assembly);
        await AddinRuntime.Current.Cloud.LoginAsync("ana@example.com", "secreto-123");
        try
        {
            var token = AddinRuntime.Current.Token;
            var selected = await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Diseño", elements = new[] { "Título", "Título" } } });
            Assert.Equal("Título", Assert.Single(selected.GetProperty("data").GetProperty("selected").EnumerateArray()).GetString());
            Assert.Equal("ELEMENT_NOT_FOUND", (await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Diseño", elements = new[] { "Texto" } } })).GetProperty("code").GetString());
            Assert.Equal("LAYOUT_NOT_FOUND", (await SendAsync(new { token, command = "select_layout_elements", @params = new { layout = "Otro", elements = new[] { "Título" } } })).GetProperty("code").GetString());
        }
        finally
        {
            await AddinRuntime.Current.Cloud.SignOutAsync();
            FrameworkApplication.Close();
        }
    }

    private static async Task<JsonElement> SendAsync(object request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", AddinRuntime.Port);
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request));
        return JsonDocument.Parse((await new StreamReader(client.GetStream()).ReadLineAsync())!).RootElement;
    }
}
