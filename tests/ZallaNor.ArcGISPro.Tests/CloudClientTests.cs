/*
 * Exercises CloudClient against the HTTPS server that CloudServerFixture starts once for the
 * "Nube" collection, so every test here talks to one server process and its sample data. Each test
 * gets its own temp folder, which holds the session file and any downloads, and a new client
 * pointed at the fixture's URL. Dispose releases the client and then deletes that folder. Tests
 * sign in with the sample account and then list, download, delete, preview layers, restore
 * sessions, edit layout templates or run the updater.
 */
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro.Tests;

/// <summary>
/// The collection name ties this class to CloudCollection, so xUnit injects the shared
/// CloudServerFixture and runs these tests one after another with the rest of that collection.
/// </summary>
[Collection("Nube")]
public sealed class CloudClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own folder and session file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zallanor-cloud").FullName;
    private readonly string _url;
    private readonly CloudClient _client;

    public CloudClientTests(CloudServerFixture server)
    {
        _url = server.Url;
        // The session file sits inside the per-test folder, so RestoreSessionAsync can only find a
        // session written earlier in the same test.
        _client = new CloudClient(Path.Combine(_folder, "sesion.bin"), _url);
    }

    public void Dispose()
    {
        _client.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task SignsInAndListsOrganizationsProjectsFilesAndBackups()
    {
        await _client.LoginAsync("ana@example.com", "secreto-123");

        // Organizations come back in server order, and the test expects the first one, "Campo
        // Norte", to become the current organization after login.
        Assert.Equal(new[] { "Campo Norte", "Sur" }, _client.Organizations.Select(o => o.Name));
        Assert.Equal("Campo Norte", _client.OrganizationName);
        Assert.Equal(new[] { "Finca Norte" }, (await _client.ListProjectsAsync()).Select(p => p.Name));
        var files = await _client.ListFilesAsync();
        // The sample data holds exactly one backup. It also appears in the general file listing,
        // and every other file must be both a transfer package and a layer file.
        var backup = Assert.Single(await _client.ListBackupsAsync());
        Assert.Equal("Finca Norte", backup.ProjectName);
        Assert.Contains(files, f => f.Id == backup.Id);
        Assert.All(files.Where(f => f.Id != backup.Id), f => Assert.True(f.IsTransferPackage && f.IsLayerFile));
    }

    [Fact]
    public async Task RefusesAWrongPasswordAndAnUnverifiedAccount()
    {
        // A wrong password raises CloudAuthenticationException. The unverified account instead
        // raises CloudApiException carrying the server's error code.
        await Assert.ThrowsAsync<CloudAuthenticationException>(() => _client.LoginAsync("ana@example.com", "mala"));
        var unverified = await Assert.ThrowsAsync<CloudApiException>(() => _client.LoginAsync("luis@example.com", "otra-clave-9"));
        Assert.Equal("EMAIL_NOT_VERIFIED", unverified.Code);
        // Neither failed login may leave the client signed in.
        Assert.False(_client.IsSignedIn);
    }

    [Fact]
    public async Task DownloadsAFileAndADeletedFileIsGoneFromTheNextListing()
    {
        await _client.LoginAsync("ana@example.com", "secreto-123");
        // rio.geojson is chosen by name because its geometry type is checked after download.
        var file = (await _client.ListFilesAsync()).First(f => f.Name == "rio.geojson");

        // DownloadFileAsync returns the path it wrote under the given folder. GeoJsonLayer reports
        // a line layer as POLYLINE.
        var path = await _client.DownloadFileAsync(file, _folder);
        Assert.Equal("POLYLINE", GeoJsonLayer.Read(path).GeometryType);

        await _client.DeleteFileAsync(file.Id);
        Assert.DoesNotContain(await _client.ListFilesAsync(), f => f.Id == file.Id);
    }

    [Fact]
    public async Task PreviewsAProjectsLayersOnePerLayerAndGeometry()
    {
        await _client.LoginAsync("ana@example.com", "secreto-123");

        // The preview writes a GeoJSON file for each layer and geometry pair into the folder and
        // returns the name, geometry and path of each.
        var layers = await _client.PreviewProjectLayersAsync("p-norte", _folder);

        Assert.Equal(new[] { ("Parcelas", "POLYGON"), ("Pozos", "POINT") }, layers.Select(l => (l.Name, l.Geometry!)));
        // The second entry, Pozos, holds two point features in the sample project.
        Assert.Equal(2, GeoJsonLayer.Read(layers[1].Path).Features.Count);
    }

    [Fact]
    public async Task RestoresTheSavedSessionAndForgetsItOnSignOut()
    {
        await _client.LoginAsync("ana@example.com", "secreto-123");
        // A second client over the same session file acts like a restart: it never logs in itself
        // and relies only on the saved session.
        using var restored = new CloudClient(Path.Combine(_folder, "sesion.bin"), _url);

        await restored.RestoreSessionAsync();
        Assert.Equal("ana@example.com", restored.Email);
        Assert.Single(await restored.ListProjectsAsync());

        // Signing out must also forget the saved session, which a third client shows by having
        // nothing to restore.
        await restored.SignOutAsync();
        using var after = new CloudClient(Path.Combine(_folder, "sesion.bin"), _url);
        await after.RestoreSessionAsync();
        Assert.False(after.IsSignedIn);
    }
    [Fact]
    public async Task SavesListsAndReadsLayoutTemplatesAndRefusesAStaleRevision()
    {
        await _client.LoginAsync("ana@example.com", "secreto-123");
        var id = Guid.NewGuid().ToString();
        // Args turns a JSON literal into the JsonElement that LayoutTemplatesAsync takes. One
        // method serves save, list and get, chosen by the action property.
        System.Text.Json.JsonElement Args(string json) => System.Text.Json.JsonDocument.Parse(json).RootElement;

        // The triple-dollar raw strings keep single JSON braces as literal text, so only {{{id}}}
        // is interpolated.
        await _client.LayoutTemplatesAsync(Args($$$"""{"action":"save","id":"{{{id}}}","name":"A4 vertical","spec":{"page":"A4"}}"""));
        var listed = await _client.LayoutTemplatesAsync(Args("""{"action":"list","limit":200}"""));
        var read = await _client.LayoutTemplatesAsync(Args($$$"""{"action":"get","id":"{{{id}}}"}"""));

        Assert.Contains(listed.GetProperty("items").EnumerateArray(), t => t.GetProperty("id").GetString() == id);
        Assert.Equal("A4", read.GetProperty("spec").GetProperty("page").GetString());
        // A save that names a revision the server does not hold is refused with HTTP 409, the
        // conflict status.
        var stale = await Assert.ThrowsAsync<CloudApiException>(() => _client.LayoutTemplatesAsync(
            Args($$$"""{"action":"save","id":"{{{id}}}","name":"B","spec":{},"revision":"viejo"}""")));
        Assert.Equal(409, stale.StatusCode);
    }

    [Fact]
    public async Task TheUpdateCheckDownloadsANewerReleaseAndInstallsItsAddInOnExit()
    {
        var addins = Path.Combine(_folder, "AddIns");
        // The arguments are the client, a working folder, the installed version, a callback that
        // does nothing here, and the add-ins folder where ApplyOnExit puts the downloaded package.
        var updater = new ArcGisUpdater(_client, _folder, "1.0.0", _ => { }, addins);

        // Before sign-in, a check only sets a status asking the user to log in.
        await updater.CheckAsync(userInitiated: true);
        Assert.Equal("Inicia sesión para buscar actualizaciones.", updater.Status);
        await _client.LoginAsync("ana@example.com", "secreto-123");
        await updater.CheckAsync(userInitiated: true);
        // ApplyOnExit is called directly instead of waiting for the host to exit, so the add-in
        // file can be checked right away.
        updater.ApplyOnExit();

        Assert.StartsWith("Versión 1.1.0 descargada", updater.Status);
        Assert.True(File.Exists(Path.Combine(addins, "ZallaNor.esriAddinX")));
        // An updater that already reports 1.1.0 is told it is up to date, so equal versions count
        // as current.
        var current = new ArcGisUpdater(_client, _folder, "1.1.0", _ => { }, addins);
        await current.CheckAsync(userInitiated: true);
        Assert.Equal("Complemento al día (1.1.0).", current.Status);
    }
}
