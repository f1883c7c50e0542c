/*
 * Tells the cloud once per installed version that the add-in runs: an anonymous install id kept in
 * the data folder, the version and the time. A pulse that fails is sent again at the next start.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZallaNor.ArcGISPro.Services;

public static class InstallPulse
{
    public static async Task<bool> RunAsync(string dataDirectory, string version, DateTimeOffset now, Func<string, Task<bool>> send)
    {
        var path = Path.Combine(dataDirectory, "instalacion.json");
        var state = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        state ??= new JsonObject();
        if (state["installId"]?.GetValue<string>() is not { Length: > 0 } installId)
            state["installId"] = installId = Guid.NewGuid().ToString("N");
        if (state["version"]?.GetValue<string>() == version) return false;
        var body = JsonSerializer.Serialize(new { installId, version, sentAt = now.ToString("O") });
        if (!await send(body)) return false;
        state["version"] = version;
        File.WriteAllText(path, state.ToJsonString());
        return true;
    }

    public static async Task<bool> SendAsync(string baseUrl, string version, string body)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/integrations/arcgis/installs")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.UserAgent.ParseAdd("ZallaNor-ArcGISPro/" + version);
        using var response = await http.SendAsync(request);
        return response.IsSuccessStatusCode;
    }
}
