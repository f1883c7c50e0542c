/*
 * Starts the CloudServer process that is built beside the tests, on a loopback HTTPS port, and
 * adds its PEM certificate to the current user's root store, undoing both on dispose. A module
 * initializer runs before any test: it picks the port and points environment variables at fresh
 * data, config and Python folders. The fixture constructor then reads that port back from
 * ZALLANOR_API_URL, so both places use one value. CloudCollection makes xUnit share a single
 * fixture across the "Nube" collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ZallaNor.ArcGISPro.Tests;

/// <summary>Starts the cloud replacement of stubs/ on a free port and trusts its certificate for the run.</summary>
public sealed class CloudServerFixture : IDisposable
{
    /// <summary>
    /// Points the add-in's setting at the server's port before any test creates the runtime, and
    /// Python at the arcpy stand-in. The user's folders are fresh ones, of a computer where QGIS 3
    /// was opened once.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PointAtStandIns()
    {
        // On Linux, .NET resolves SpecialFolder.ApplicationData from XDG_CONFIG_HOME, which is why
        // RuntimeTests finds the QGIS profile under this config folder.
        var home = Directory.CreateTempSubdirectory("zallanor-home").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        Directory.CreateDirectory(Path.Combine(home, "data"));
        Directory.CreateDirectory(Path.Combine(home, "config", "QGIS", "QGIS3", "profiles", "default", "QGIS"));
        // The customization file gets known content so RuntimeTests can check that the plugin
        // install leaves it byte for byte unchanged.
        File.WriteAllText(Path.Combine(home, "config", "QGIS", "QGIS3", "profiles", "default", "QGIS", "QGISCUSTOMIZATION3.ini"), "[General]\n");
        // Going five levels up from the test output folder reaches the repository root.
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/arcpy")));
        // Binding to port 0 lets the OS choose a free port. The listener stops at once so the
        // server process can bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("ZALLANOR_API_URL", "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        listener.Stop();
    }

    private readonly Process _server;
    private readonly X509Certificate2 _certificate;

    public CloudServerFixture()
    {
        // Same repository root as in the module initializer, reached from
        // bin/<configuration>/<framework> of the test project.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        var port = new Uri(Environment.GetEnvironmentVariable("ZALLANOR_API_URL")!).Port;
        // The certificate file name includes the port, so runs on different ports write different
        // files.
        var certificate = Path.Combine(Path.GetTempPath(), "zallanor-test-" + port + ".pem");
        // The server build is matched to the test build's configuration, which is inferred from
        // the output path.
        var configuration = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root, "stubs/CloudServer/bin", configuration, "net10.0/CloudServer.dll"), port.ToString(), Path.Combine(root, "stubs/CloudServer/sample"), certificate },
            RedirectStandardOutput = true
        })!;
        // Blocks until the server prints its first line, which serves as the ready signal. Only
        // after that is the certificate file read.
        _server.StandardOutput.ReadLine();
        _certificate = X509Certificate2.CreateFromPem(File.ReadAllText(certificate));
        // Adding the certificate to the CurrentUser Root store lets the client's HTTPS calls
        // validate the server for the whole run.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(_certificate);
        Url = "https://127.0.0.1:" + port;
    }

    public string Url { get; }

    public void Dispose()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        _server.Kill();
        _server.Dispose();
    }
}

/// <summary>
/// xUnit creates one CloudServerFixture for all classes marked [Collection("Nube")] and disposes it
/// after the last of them finishes.
/// </summary>
[CollectionDefinition("Nube")]
public sealed class CloudCollection : ICollectionFixture<CloudServerFixture> { }
