/*
 * Runs the bundled Python MCP connector as a child process, with the test acting as the add-in's
 * bridge on a loopback TCP port. A JSON-RPC tools/call written to the connector's stdin must reach
 * the bridge as one JSON line carrying the token from the token file. The bridge's reply must then
 * come back on stdout as a non-error tool result. The connector gets its port, token file and
 * profile only through environment variables.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ZallaNor.ArcGISPro.Tests;

public sealed class ConnectorTests
{
    [Fact]
    public async Task TheBundledConnectorForwardsAToolCallWithTheTokenToTheBridge()
    {
        var bridge = new TcpListener(IPAddress.Loopback, 0);
        bridge.Start();
        var tokenFile = Path.GetTempFileName();
        // The trailing newline checks that the connector trims the token file's content before
        // sending it.
        File.WriteAllText(tokenFile, "ABC123\n");
        var start = new ProcessStartInfo("python3", Path.Combine(AppContext.BaseDirectory, "Mcp", "arcgis_mcp_server.py"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment =
            {
                ["ARCGIS_MCP_PORT"] = ((IPEndPoint)bridge.LocalEndpoint).Port.ToString(),
                ["ARCGIS_MCP_TOKEN_FILE"] = tokenFile,
                ["ARCGIS_MCP_PROFILE"] = "compact"
            }
        };
        using var connector = Process.Start(start)!;
        // The single arcgis tool wraps the real command name and its params. The connector unwraps
        // them before forwarding.
        await connector.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"arcgis","arguments":{"command":"zallanor_status","params":{}}}}""");
        await connector.StandardInput.FlushAsync();

        // Accepting waits for the connector to dial in after it reads the request. The reply is
        // written before the client socket is disposed.
        using (var client = await bridge.AcceptTcpClientAsync())
        {
            using var reader = new StreamReader(client.GetStream());
            var request = JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement;
            Assert.Equal("ABC123", request.GetProperty("token").GetString());
            Assert.Equal("zallanor_status", request.GetProperty("command").GetString());
            await client.GetStream().WriteAsync(System.Text.Encoding.UTF8.GetBytes("""{"status":"success","data":{"connected":true}}""" + "\n"));
        }
        // result is the JSON-RPC response payload. Reading it waits for the connector to relay the
        // bridge's answer.
        var reply = JsonDocument.Parse((await connector.StandardOutput.ReadLineAsync())!).RootElement.GetProperty("result");
        connector.StandardInput.Close();
        bridge.Stop();
        File.Delete(tokenFile);

        Assert.False(reply.GetProperty("isError").GetBoolean());
        Assert.Contains("connected", reply.GetProperty("content")[0].GetProperty("text").GetString());
    }
}
