// Replacement of the ZallaNor cloud API (the real service can't be had here). It serves the
// endpoints, field names, status codes and error shapes that the add-in's CloudClient and
// InstallPulse use, over HTTPS on 127.0.0.1 with a self-signed certificate it makes at start and
// writes as PEM for the client to trust. Accounts, files, backups and entities are read from a data
// folder into memory (add-in releases from its releases/); sign-ins, registrations and deletions
// change that state for the run.
// Usage: CloudServer <port> <data folder> <certificate PEM path>
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var dataFolder = Path.GetFullPath(args[1]);
var certificatePath = Path.GetFullPath(args[2]);
var baseUrl = $"https://127.0.0.1:{port}";

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
Directory.CreateDirectory(Path.GetDirectoryName(certificatePath)!);
File.WriteAllText(certificatePath, certificate.ExportCertificatePem() + "\n");

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataFolder, "data.json")))!.AsObject();
var users = data["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
var records = new ConcurrentDictionary<string, JsonObject>();   // files and backups by id
foreach (var kind in new[] { "files", "backups" })
    foreach (var item in data[kind]!.AsArray().Select(i => i!.AsObject()))
    {
        item["kind"] = kind;
        item["downloadToken"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        records[item["id"]!.GetValue<string>()] = item;
    }
var entities = data["entities"]!.AsArray().Select(e => e!.AsObject()).ToList();
var accessTokens = new ConcurrentDictionary<string, JsonObject>();   // token -> user
var refreshTokens = new ConcurrentDictionary<string, JsonObject>();
var installs = new ConcurrentBag<string>();
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certificate)));
var app = builder.Build();

IResult Error(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

IResult Tokens(JsonObject user)
{
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    accessTokens[access] = user;
    refreshTokens[refresh] = user;
    return Results.Json(new
    {
        accessToken = access, refreshToken = refresh, expiresIn = 3600,
        refreshExpiresAt = DateTimeOffset.UtcNow.AddDays(30).ToString("O"),
        user = new { id = user["id"]!.GetValue<string>(), email = user["email"]!.GetValue<string>() },
        organizations = user["organizations"]!.DeepClone()
    });
}

// The signed-in user and the organization of the request, or the error to send.
(JsonObject? User, string? Organization, IResult? Failure) Account(HttpRequest http)
{
    var header = http.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header[7..], out var user))
        return (null, null, Error(401, "UNAUTHORIZED", "Sesión no válida."));
    var organization = http.Headers["X-Organization-Id"].ToString();
    if (!user["organizations"]!.AsArray().Any(o => o!["id"]!.GetValue<string>() == organization))
        return (null, null, Error(403, "FORBIDDEN", "No perteneces a esa organización."));
    return (user, organization, null);
}

object Listed(JsonObject item) => new
{
    id = item["id"]!.GetValue<string>(),
    originalName = item["originalName"]!.GetValue<string>(),
    downloadUrl = $"{baseUrl}/download/{item["id"]}/{item["downloadToken"]}",
    sizeBytes = new FileInfo(Path.Combine(dataFolder, "files", item["file"]!.GetValue<string>())).Length,
    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dataFolder, "files", item["file"]!.GetValue<string>())))).ToLowerInvariant(),
    projectId = item["projectId"]?.GetValue<string>(),
    contentType = item["contentType"]?.GetValue<string>(),
    metadata = item["metadata"]?.DeepClone()
};

app.MapPost("/v1/auth/login", (JsonObject body) =>
{
    var email = body["email"]?.GetValue<string>() ?? "";
    var user = users.FirstOrDefault(u => string.Equals(u["email"]!.GetValue<string>(), email, StringComparison.OrdinalIgnoreCase));
    if (user is null || user["password"]!.GetValue<string>() != body["password"]?.GetValue<string>())
        return Error(401, "INVALID_CREDENTIALS", "Correo o contraseña incorrectos.");
    if (user["verified"]?.GetValue<bool>() != true)
        return Error(403, "EMAIL_NOT_VERIFIED", "Activa tu cuenta con el correo que te enviamos.");
    return Tokens(user);
});

app.MapPost("/v1/auth/refresh", (JsonObject body) =>
    refreshTokens.TryRemove(body["token"]?.GetValue<string>() ?? "", out var user)
        ? Tokens(user)
        : Error(401, "SESSION_EXPIRED", "Tu sesión venció."));

app.MapPost("/v1/auth/register", (JsonObject body) =>
{
    var email = body["email"]?.GetValue<string>()?.Trim() ?? "";
    var password = body["password"]?.GetValue<string>() ?? "";
    if (!email.Contains('@') || password.Length < 8)
        return Error(400, "INVALID_INPUT", "Escribe un correo válido y una contraseña de al menos 8 caracteres.");
    lock (gate)
    {
        if (users.Any(u => string.Equals(u["email"]!.GetValue<string>(), email, StringComparison.OrdinalIgnoreCase)))
            return Error(409, "EMAIL_TAKEN", "Ya existe una cuenta con ese correo.");
        users.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["email"] = email, ["password"] = password, ["verified"] = false,
            ["organizations"] = new JsonArray(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = body["organizationName"]?.GetValue<string>() ?? email })
        });
    }
    return Results.Json(new { status = "verification_sent" }, statusCode: 201);
});

app.MapPost("/v1/auth/resend-verification", (JsonObject body) => Results.Json(new { status = "sent" }, statusCode: 202));

IResult List(HttpRequest http, string kind)
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    var limit = int.TryParse(http.Query["limit"], out var l) ? l : 500;
    return Results.Json(new
    {
        // The general file listing holds the backups too; the backup listing holds only those.
        items = records.Values.Where(r => (kind == "files" || r["kind"]!.GetValue<string>() == kind) && r["organizationId"]!.GetValue<string>() == organization)
            .OrderBy(r => r["id"]!.GetValue<string>()).Take(limit).Select(Listed)
    });
}

IResult Delete(HttpRequest http, string kind, string id)
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    if (!records.TryGetValue(id, out var item) || item["kind"]!.GetValue<string>() != kind || item["organizationId"]!.GetValue<string>() != organization)
        return Error(404, "NOT_FOUND", "No existe.");
    records.TryRemove(id, out _);
    return Results.NoContent();
}

app.MapGet("/v1/files", (HttpRequest http) => List(http, "files"));
app.MapGet("/v1/backups", (HttpRequest http) => List(http, "backups"));
app.MapDelete("/v1/files/{id}", (HttpRequest http, string id) => Delete(http, "files", id));
app.MapDelete("/v1/backups/{id}", (HttpRequest http, string id) => Delete(http, "backups", id));

// Entities page by position: the cursor is the index of the next item.
app.MapGet("/v1/entities/{type}", (HttpRequest http, string type) =>
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    var all = entities.Where(e => e["type"]!.GetValue<string>() == type && e["organizationId"]!.GetValue<string>() == organization).ToList();
    var start = int.TryParse(http.Query["cursor"], out var c) ? c : 0;
    var limit = Math.Clamp(int.TryParse(http.Query["limit"], out var l) ? l : 200, 1, 200);
    var page = all.Skip(start).Take(limit).Select(e => e.DeepClone()).ToArray();
    return Results.Json(new { items = page, nextCursor = start + limit < all.Count ? (start + limit).ToString() : null });
});

app.MapGet("/v1/entities/{type}/{id}", (HttpRequest http, string type, string id) =>
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    var entity = entities.FirstOrDefault(e => e["type"]!.GetValue<string>() == type && e["id"]!.GetValue<string>() == id && e["organizationId"]!.GetValue<string>() == organization);
    return entity is null ? Error(404, "NOT_FOUND", "No existe.") : Results.Json(entity);
});

app.MapGet("/download/{id}/{token}", (string id, string token) =>
    records.TryGetValue(id, out var item) && item["downloadToken"]!.GetValue<string>() == token
        ? Results.File(Path.Combine(dataFolder, "files", item["file"]!.GetValue<string>()), "application/octet-stream")
        : Results.NotFound());

app.MapPost("/v1/integrations/arcgis/installs", (JsonObject body) =>
{
    installs.Add(body.ToJsonString());
    return Results.Json(new { status = "recorded" }, statusCode: 202);
});

// Layout templates of each organization, saved by PUT; a stale revision is refused.
var templates = new ConcurrentDictionary<(string Organization, string Id), JsonObject>();

app.MapGet("/v1/integrations/arcgis/layout-templates", (HttpRequest http) =>
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    var all = templates.Where(t => t.Key.Organization == organization).Select(t => t.Value).OrderBy(t => t["name"]!.GetValue<string>()).ToList();
    var offset = int.TryParse(http.Query["offset"], out var o) ? o : 0;
    var limit = int.TryParse(http.Query["limit"], out var l) ? l : 12;
    return Results.Json(new { items = all.Skip(offset).Take(limit).Select(t => new { id = t["id"]!.GetValue<string>(), name = t["name"]!.GetValue<string>(), description = t["description"]!.GetValue<string>(), revision = t["revision"]!.GetValue<string>() }), total = all.Count });
});

app.MapGet("/v1/integrations/arcgis/layout-templates/{id}", (HttpRequest http, string id) =>
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    return templates.TryGetValue((organization!, id), out var template) ? Results.Json(template) : Error(404, "NOT_FOUND", "No existe esa plantilla.");
});

app.MapPut("/v1/integrations/arcgis/layout-templates/{id}", (HttpRequest http, string id, JsonObject body) =>
{
    var (_, organization, failure) = Account(http);
    if (failure is not null) return failure;
    lock (gate)
    {
        var current = templates.GetValueOrDefault((organization!, id));
        if (current is not null && body["revision"]?.GetValue<string>() != current["revision"]!.GetValue<string>())
            return Error(409, "REVISION_CONFLICT", "La plantilla cambió; vuelve a leerla.");
        var saved = new JsonObject
        {
            ["id"] = id, ["name"] = body["name"]?.GetValue<string>() ?? "", ["description"] = body["description"]?.GetValue<string>() ?? "",
            ["spec"] = body["spec"]?.DeepClone(), ["revision"] = Guid.NewGuid().ToString("N")
        };
        templates[(organization!, id)] = saved;
        return Results.Json(saved);
    }
});

// Releases of the add-in: the zips named ZallaNor-ArcGISPro-<version>.zip in the data folder's
// releases/; the newest is offered.
(Version Version, string Path)[] Releases() =>
    Directory.Exists(Path.Combine(dataFolder, "releases"))
        ? Directory.GetFiles(Path.Combine(dataFolder, "releases"), "ZallaNor-ArcGISPro-*.zip")
            .Select(p => (Version.Parse(Path.GetFileNameWithoutExtension(p)["ZallaNor-ArcGISPro-".Length..]), p)).ToArray()
        : [];

app.MapGet("/v1/integrations/arcgis/releases/latest", (HttpRequest http) =>
{
    if (Account(http).Failure is { } failure) return failure;
    var latest = Releases().OrderByDescending(r => r.Version).FirstOrDefault();
    if (latest.Path is null) return Error(404, "NOT_FOUND", "No hay versiones publicadas.");
    return Results.Json(new
    {
        version = latest.Version.ToString(), sizeBytes = new FileInfo(latest.Path).Length,
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(latest.Path))).ToLowerInvariant()
    });
});

app.MapGet("/v1/integrations/arcgis/releases/{version}/download", (HttpRequest http, string version) =>
{
    if (Account(http).Failure is { } failure) return failure;
    var release = Releases().FirstOrDefault(r => r.Version.ToString() == version);
    return release.Path is null ? Error(404, "NOT_FOUND", "No existe esa versión.") : Results.File(release.Path, "application/zip");
});

app.Start();
Console.WriteLine($"Cloud replacement listening on {baseUrl}; certificate in {certificatePath}");
app.WaitForShutdown();
