/*
 * Talks to the cloud service over HTTPS for one signed-in user. It signs in, keeps the token
 * session in memory and in a protected file, and wraps each account call with an early token
 * refresh, one retry after a 401 and a parse of the JSON reply. A revision counter guarded by one
 * lock ties these together. Login, an organization switch and clearing the session after a
 * rejected refresh all bump it, and operations capture it first and recheck it after their awaits,
 * failing with an account-changed error if it moved. The download paths stream the body to a
 * temporary file while counting bytes and hashing, and move it to its final name only after both
 * checks pass.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZallaNor.ArcGISPro.Services;

public sealed class CloudClient : IDisposable
{
    /// <summary>
    /// Default service root. The constructor accepts another address only if it passes the same
    /// HTTPS checks.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.cloud-sync.example";
    /// <summary>
    /// This is 500 × 1024 × 1024 bytes. DownloadAsync rejects an advertised size above it.
    /// </summary>
    public const long MaximumDownloadBytes = 524_288_000;

    /// <summary>
    /// Used here only when SaveSessionAsync serializes the session before protecting it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Absolute path of the protected session file. Each save replaces it by moving a uniquely
    /// named temporary sibling file over it.
    /// </summary>
    private readonly string _sessionFilePath;
    private readonly string _baseUrl;
    private readonly HttpClient _apiHttp;
    private readonly HttpClient _downloadHttp;
    /// <summary>
    /// True only when the constructor created _apiHttp itself, so Dispose leaves a client supplied
    /// by the caller alone.
    /// </summary>
    private readonly bool _ownsApiHttp;
    /// <summary>
    /// Volatile so the public getters can read it without taking _sessionSync. Every write to it
    /// happens inside that lock.
    /// </summary>
    private volatile CloudSession? _session;
    /// <summary>
    /// Bumped by login, organization switch and session clearing. Captured values let in-flight
    /// work notice that the account or organization changed under it. A token refresh leaves it
    /// unchanged.
    /// </summary>
    private long _sessionRevision;
    /// <summary>
    /// Lets only one refresh run at a time. Together with the token comparison in RefreshAsync,
    /// this means concurrent 401s lead to a single call to the refresh endpoint.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards _session and _sessionRevision together, so checking both and then swapping them is
    /// one atomic step.
    /// </summary>
    private readonly object _sessionSync = new();

    public CloudClient(string sessionFilePath, string baseUrl = DefaultBaseUrl, HttpClient? httpClient = null)
    {
        // Resolved once here, so later changes to the current directory do not move where the
        // session is saved.
        _sessionFilePath = Path.GetFullPath(sessionFilePath);
        // Requires an absolute https address with no user info, query or fragment, because request
        // paths are appended to this string as plain text.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsedUrl)
            || parsedUrl.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(parsedUrl.UserInfo)
            || !string.IsNullOrEmpty(parsedUrl.Query)
            || !string.IsNullOrEmpty(parsedUrl.Fragment))
        {
            throw new ArgumentException("La dirección de ZallaNor debe usar HTTPS.", nameof(baseUrl));
        }

        // Trailing slashes are dropped because every path starts with '/'. For example, an address
        // ending in "/api/" becomes ".../api", and "/v1/files" then yields ".../api/v1/files".
        _baseUrl = parsedUrl.AbsoluteUri.TrimEnd('/');
        _ownsApiHttp = httpClient is null;
        // Redirects are off, so a 3xx from the API reaches ReadResponseAsync as a failed status
        // and is not followed.
        _apiHttp = httpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        // A separate client for file bodies, with no cookies, no automatic redirects
        // (DownloadResponseAsync follows them itself) and a 15-minute timeout. Nothing here gives
        // its requests the bearer token or the organization header.
        _downloadHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromMinutes(15)
        };
    }

    public bool IsSignedIn => _session != null;

    public string? Email => _session?.Email;

    public string? OrganizationName => _session?.OrganizationName;

    /// <summary>Identificador de la organización activa.</summary>
    public string? OrganizationId => _session?.OrganizationId;

    /// <summary>Usuario autenticado de la sesión local, tomado de la cuenta o del token.</summary>
    public string? UserId
    {
        get
        {
            // Read once into a local, so the account id and the token fallback both come from the
            // same session even if another thread swaps it.
            var session = _session;
            var accountId = session?.UserId;
            return string.IsNullOrEmpty(accountId) ? ReadSubject(session?.AccessToken) : accountId;
        }
    }

    /// <summary>
    /// Huella local de la sesión usada por las respuestas de la nube. Cambia al iniciar sesión
    /// o cuando se cambia de organización.
    /// </summary>
    public string? SessionIdentity
    {
        get
        {
            lock (_sessionSync)
            {
                // Joins user, organization, the per-login session id and the revision. Login, an
                // organization switch or clearing the session changes the revision part, while a
                // token refresh leaves the whole string as it was.
                return _session is null
                    ? null
                    : $"{(string.IsNullOrEmpty(_session.UserId) ? ReadSubject(_session.AccessToken) : _session.UserId)}:{_session.OrganizationId}:{_session.SessionId}:{_sessionRevision}";
            }
        }
    }

    /// <summary>
    /// Returns an empty list, not null, when signed out.
    /// </summary>
    public IReadOnlyList<CloudOrganization> Organizations => _session?.Organizations ?? [];

    /// <summary>
    /// Bumps the revision before calling the login endpoint, which makes any operation still
    /// running against the previous session fail. It then builds a new session whose active
    /// organization is the first one returned.
    /// </summary>
    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("Escribe tu correo y contraseña.");
        }

        var change = BeginSessionChange();
        var body = await PublicRequestAsync("/v1/auth/login", new
        {
            email = email.Trim(),
            password
        }, cancellationToken);
        // A later login or switch started during the await would have bumped the revision again,
        // so this stops the older attempt before it builds anything.
        RequireRevision(change.Revision);

        // Each organization needs a string id and name. One malformed entry fails the whole login
        // with InvalidDataException.
        var organizations = body.GetProperty("organizations")
            .EnumerateArray()
            .Select(item => new CloudOrganization(RequiredText(item, "id"), RequiredText(item, "name")))
            .ToArray();
        if (organizations.Length == 0)
        {
            throw new InvalidOperationException("La cuenta no tiene una organización activa.");
        }

        var user = body.GetProperty("user");
        var session = new CloudSession
        {
            BaseUrl = _baseUrl,
            UserId = RequiredText(user, "id"),
            SessionId = Guid.NewGuid().ToString("N"),
            Email = OptionalText(user, "email") ?? email.Trim(),
            OrganizationId = organizations[0].Id,
            OrganizationName = organizations[0].Name,
            Organizations = organizations
        };
        ApplyTokens(session, body);
        // Saves only if the revision and the stored session object are still the ones captured
        // above. Otherwise memory and file stay untouched and AccountChanged is thrown.
        await SaveSessionAsync(session, change.Revision, change.Session, cancellationToken);
    }

    /// <summary>
    /// Switches the active organization to one loaded at login, matching the id exactly; an unknown
    /// id throws ArgumentException. Tokens are kept, and requests sent after the save carry the new
    /// id in X-Organization-Id.
    /// </summary>
    public async Task SelectOrganizationAsync(string id, CancellationToken cancellationToken = default)
    {
        CloudSession updated;
        (long Revision, CloudSession? Session) change;
        // The lookup, the revision bump and the copy happen under one lock, so all three refer to
        // the same current session.
        lock (_sessionSync)
        {
            var current = RequireSession();
            var organization = current.Organizations.FirstOrDefault(item => item.Id == id)
                ?? throw new ArgumentException("Selecciona una organización de esta cuenta.", nameof(id));
            change = BeginSessionChange();
            // Works on a copy, so the live session object is never mutated; SaveSessionAsync swaps
            // the copy in by reference.
            updated = current.Copy();
            updated.OrganizationId = organization.Id;
            updated.OrganizationName = organization.Name;
        }
        await SaveSessionAsync(updated, change.Revision, change.Session, cancellationToken);
    }

    /// <summary>
    /// Loads the session saved by an earlier sign-in, if it was made against this same address and
    /// its refresh token has not expired; an expired access token is refreshed by the next request.
    /// A missing or unreadable file leaves the client signed out.
    /// </summary>
    public async Task RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        if (_session is not null || !File.Exists(_sessionFilePath))
        {
            return;
        }
        var change = BeginSessionChange();
        var bytes = WindowsCredentialProtection.Unprotect(await File.ReadAllBytesAsync(_sessionFilePath, cancellationToken));
        try
        {
            var session = JsonSerializer.Deserialize<CloudSession>(bytes, JsonOptions);
            if (session is null || session.BaseUrl != _baseUrl || session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
            {
                return;
            }
            lock (_sessionSync)
            {
                if (_sessionRevision == change.Revision && ReferenceEquals(_session, change.Session))
                {
                    _session = session;
                }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Forgets the session here and on disk; requests still running fail with an account-changed
    /// error.
    /// </summary>
    public Task SignOutAsync()
    {
        lock (_sessionSync)
        {
            _sessionRevision++;
            _session = null;
            if (File.Exists(_sessionFilePath))
            {
                File.Delete(_sessionFilePath);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A single request capped at 500 items; no cursor is followed. Each item needs a string id and
    /// originalName and a numeric sizeBytes.
    /// </summary>
    public async Task<IReadOnlyList<CloudBackup>> ListBackupsAsync(CancellationToken cancellationToken = default)
    {
        var body = await AccountRequestAsync("/v1/backups?limit=500", cancellationToken);
        return body.GetProperty("items")
            .EnumerateArray()
            .Select(item => new CloudBackup(
                RequiredText(item, "id"),
                RequiredText(item, "originalName"),
                OptionalText(item, "downloadUrl"),
                item.GetProperty("sizeBytes").GetInt64(),
                OptionalText(item, "sha256"),
                OptionalText(item, "projectId"),
                Metadata(item)))
            .ToArray();
    }

    /// <summary>
    /// Returns the release endpoint's raw reply without parsing it. DownloadArcGisReleaseAsync
    /// takes version, size and hash as separate arguments.
    /// </summary>
    public Task<JsonElement> GetArcGisReleaseAsync(CancellationToken cancellationToken = default)
    {
        return AccountRequestAsync("/v1/integrations/arcgis/releases/latest", cancellationToken);
    }

    /// <summary>
    /// Downloads a release package through the authenticated API, using the same
    /// refresh-and-retry-once flow as AccountRequestAsync but streaming the body to a file. Size
    /// must be between 1 byte and 20,971,520 bytes (20 MiB), and the hash must be 64 hex digits,
    /// before any request is made.
    /// </summary>
    internal async Task<string> DownloadArcGisReleaseAsync(
        string version,
        long size,
        string sha256,
        string directory,
        CancellationToken cancellationToken)
    {
        UpdatePackage.VersionOf(version);
        if (size <= 0 || size > 20 * 1024 * 1024 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Metadatos de actualización inválidos.");
        }
        var snapshot = CaptureSession();
        // Refreshes ahead of time when the token expires within 30 seconds, the same window
        // AccountRequestAsync uses.
        if (snapshot.Session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            await RefreshAsync(snapshot.Session.AccessToken, snapshot.Revision, cancellationToken);
        }
        var path = $"/v1/integrations/arcgis/releases/{version}/download";
        var session = RequireSession(snapshot.Revision);
        // Keeps the exact token that was sent, so a refresh after a 401 can tell whether another
        // caller has already replaced it.
        var token = session.AccessToken;
        using var first = await SendAccountAsync(path, session, cancellationToken);
        HttpResponseMessage? retry = null;
        string? temporary = null;
        try
        {
            RequireRevision(snapshot.Revision);
            var releaseResponse = first;
            // Retries only once. A non-success reply, including a second 401, then surfaces
            // through the exception ReadResponseAsync throws, carrying the server's error text.
            if (first.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await RefreshAsync(token, snapshot.Revision, cancellationToken);
                retry = await SendAccountAsync(path, RequireSession(snapshot.Revision), cancellationToken);
                releaseResponse = retry;
            }
            RequireRevision(snapshot.Revision);
            if (!releaseResponse.IsSuccessStatusCode)
            {
                await ReadResponseAsync(releaseResponse, cancellationToken);
                throw new InvalidOperationException("No se pudo descargar la actualización.");
            }
            // A Content-Length that disagrees with the expected size fails before anything is
            // written. A missing header is allowed, and the byte count below still applies.
            if (releaseResponse.Content.Headers.ContentLength is { } length && length != size)
            {
                throw new InvalidDataException("El tamaño anunciado de actualización no coincide.");
            }
            var safeDirectory = Path.GetFullPath(directory);
            UpdatePackage.NoLinks(safeDirectory);
            Directory.CreateDirectory(safeDirectory);
            // A random .part name opened with FileMode.CreateNew, so an existing file is never
            // opened or overwritten.
            temporary = Path.Combine(safeDirectory, $"descarga-{Guid.NewGuid():N}.part");
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using var source = await releaseResponse.Content.ReadAsStreamAsync(cancellationToken);
            await using (var destination = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    // Stops as soon as the body passes the expected size, before the extra bytes
                    // are hashed or written.
                    if (total > size)
                    {
                        throw new InvalidDataException("La actualización supera el tamaño esperado.");
                    }
                    digest.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await destination.FlushAsync(cancellationToken);
            }
            // Rechecked after the long copy, so a package fetched for a session that has since
            // changed is discarded.
            RequireRevision(snapshot.Revision);
            // Convert.ToHexString produces uppercase, so the comparison ignores case and accepts
            // the expected hash in either case.
            if (total != size
                || !Convert.ToHexString(digest.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("La actualización está incompleta o su SHA-256 no coincide.");
            }
            var destinationPath = Path.Combine(safeDirectory, $"ZallaNor-ArcGISPro-{version}.zip");
            // Only a fully checked file reaches the versioned zip name, replacing an older copy of
            // the same version.
            File.Move(temporary, destinationPath, overwrite: true);
            return destinationPath;
        }
        finally
        {
            retry?.Dispose();
            // After a successful move the temporary path no longer exists, so this removes only
            // partial or rejected downloads.
            if (temporary is not null && File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Reads the "sub" claim from a JWT-shaped token without verifying it. The second dot-separated
    /// segment is turned from base64url into base64 and padded; a 10-character segment becomes 12
    /// with two '='. Any failure, such as no dot, bad base64, bad JSON or a missing claim, returns
    /// null.
    /// </summary>
    private static string? ReadSubject(string? token)
    {
        try
        {
            var payload = token?.Split('.')[1].Replace('-', '+').Replace('_', '/');
            if (payload is null || payload.Length > 16_384)
            {
                return null;
            }
            var json = Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '='));
            using var document = JsonDocument.Parse(json);
            return OptionalText(document.RootElement, "sub");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same single capped request as ListBackupsAsync, and also reads an optional contentType.
    /// </summary>
    public async Task<IReadOnlyList<CloudFile>> ListFilesAsync(CancellationToken cancellationToken = default)
    {
        var body = await AccountRequestAsync("/v1/files?limit=500", cancellationToken);
        return body.GetProperty("items")
            .EnumerateArray()
            .Select(item => new CloudFile(
                RequiredText(item, "id"),
                RequiredText(item, "originalName"),
                OptionalText(item, "downloadUrl"),
                item.GetProperty("sizeBytes").GetInt64(),
                OptionalText(item, "sha256"),
                OptionalText(item, "projectId"),
                OptionalText(item, "contentType"),
                Metadata(item)))
            .ToArray();
    }

    /// <summary>
    /// Loads project entities across all pages, keeps those that CloudProjectLayers.IsCurrent
    /// accepts, and sorts them by name, ignoring case under the current culture.
    /// </summary>
    public async Task<IReadOnlyList<CloudProject>> ListProjectsAsync(CancellationToken cancellationToken = default)
    {
        var entities = await ListEntitiesAsync("project", cancellationToken);
        return entities
            .Where(CloudProjectLayers.IsCurrent)
            .Select(item => new CloudProject(RequiredText(item, "id"), CloudProjectLayers.ProjectName(item)))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Validates the id and reads that project again. It then loads every feature entity of the
    /// organization and passes them, with the project id and name, to
    /// CloudProjectLayers.PrepareAsync. The organization captured at the start must still be active
    /// after the fetches.
    /// </summary>
    public async Task<IReadOnlyList<LayerSource>> PreviewProjectLayersAsync(
        string projectId,
        string outDirectory,
        CancellationToken cancellationToken = default)
    {
        Net6Compat.ThrowIfBlank(projectId, nameof(projectId));
        Net6Compat.ThrowIfBlank(outDirectory, nameof(outDirectory));
        // Allows 1 to 128 characters: the first an ASCII letter or digit, the rest ASCII letters,
        // digits or - : . _. For example, "p-01:a" passes, while "-p" and "a/b" fail.
        if (projectId.Length > 128
            || !Net6Compat.IsAsciiLetterOrDigit(projectId[0])
            || projectId.Any(c => !Net6Compat.IsAsciiLetterOrDigit(c) && c is not '-' and not ':' and not '.' and not '_'))
        {
            throw new ArgumentException("Selecciona un proyecto válido de ZallaNor.", nameof(projectId));
        }
        var organization = RequireSession().OrganizationId;
        var project = await AccountRequestAsync(
            $"/v1/entities/project/{Uri.EscapeDataString(projectId)}", cancellationToken);
        // The returned document must be current and carry the same id that was requested.
        if (!CloudProjectLayers.IsCurrent(project) || OptionalText(project, "id") != projectId)
        {
            throw new InvalidDataException("Este proyecto ya no está disponible en tu organización.");
        }
        // This request is not filtered by project. PrepareAsync receives the project id along with
        // every feature.
        var features = await ListEntitiesAsync("feature", cancellationToken);
        // Compared with the organization captured before the project fetch, so a switch that falls
        // between the two requests also fails.
        if (RequireSession().OrganizationId != organization)
        {
            throw new InvalidOperationException("La organización cambió durante la consulta. Actualiza los proyectos.");
        }
        return await CloudProjectLayers.PrepareAsync(
            projectId, CloudProjectLayers.ProjectName(project), features, outDirectory, cancellationToken);
    }

    /// <summary>
    /// Pages through the entity type 200 at a time, following nextCursor until it is null and
    /// skipping duplicate ids. Fails with InvalidDataException on a malformed page, an empty,
    /// repeated or over-512-character cursor, a cursor returned with an empty page, or more than
    /// 500,000 entities or 128 MiB of raw JSON.
    /// </summary>
    private async Task<IReadOnlyList<JsonElement>> ListEntitiesAsync(string type, CancellationToken cancellationToken)
    {
        var organization = RequireSession().OrganizationId;
        var entities = new List<JsonElement>();
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        // Cursors already followed. Accepting a repeat would loop forever.
        var cursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        long retainedBytes = 0;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = $"/v1/entities/{type}?limit=200";
            if (cursor != null)
            {
                path += $"&cursor={Uri.EscapeDataString(cursor)}";
            }
            var body = await AccountRequestAsync(path, cancellationToken);
            // Checked after each page, so a mid-listing organization switch never mixes data from
            // two organizations.
            if (RequireSession().OrganizationId != organization)
            {
                throw new InvalidOperationException("La organización cambió durante la consulta. Actualiza los proyectos.");
            }
            if (body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array
                || items.GetArrayLength() > 200)
            {
                throw new InvalidDataException("La nube devolvió una página de datos no válida.");
            }
            foreach (var item in items.EnumerateArray())
            {
                var id = RequiredText(item, "id");
                // A duplicate id, such as an item repeated across two pages, is skipped and its
                // bytes are not counted.
                if (identifiers.Add(id))
                {
                    retainedBytes += Encoding.UTF8.GetByteCount(item.GetRawText());
                    // Checked before adding, so with 500,000 kept the next new item throws. The
                    // byte total already includes the new item, and the cap is 134,217,728 bytes.
                    if (entities.Count >= 500_000 || retainedBytes > 128L * 1024 * 1024)
                    {
                        throw new InvalidDataException("Los datos de la nube exceden el límite de 500 000 registros o 128 MB.");
                    }
                    // Clone gives each kept item its own backing data, independent of the page it
                    // came from.
                    entities.Add(item.Clone());
                }
            }
            // nextCursor must be present. An explicit null ends the loop; any other kind of value
            // is rejected.
            if (!body.TryGetProperty("nextCursor", out var nextCursor)
                || nextCursor.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
            {
                throw new InvalidDataException("La nube devolvió una paginación no válida. Actualiza los proyectos.");
            }
            cursor = nextCursor.ValueKind == JsonValueKind.String ? nextCursor.GetString() : null;
            // A cursor that comes with an empty page is rejected, so the loop cannot continue
            // without progress.
            if (cursor != null && (cursor.Length > 512 || cursor.Length == 0 || !cursors.Add(cursor) || items.GetArrayLength() == 0))
            {
                throw new InvalidDataException("La nube devolvió una paginación no válida. Actualiza los proyectos.");
            }
        }
        while (cursor != null);
        return entities.AsReadOnly();
    }

    /// <summary>
    /// Finds the backup again by id and uses the fresh listing's URL, size and hash; only Id is
    /// read from the passed object. Throws FileNotFoundException if the backup is gone.
    /// </summary>
    public async Task<string> DownloadBackupAsync(CloudBackup backup, string outputDirectory, CancellationToken cancellationToken = default)
    {
        var current = (await ListBackupsAsync(cancellationToken)).FirstOrDefault(item => item.Id == backup.Id)
            ?? throw new FileNotFoundException("El respaldo ya no está disponible en esta cuenta.");
        return await DownloadAsync(current.Id, current.Name, current.DownloadUrl, current.Size, current.Sha256, outputDirectory, cancellationToken);
    }

    /// <summary>
    /// Same fresh lookup as DownloadBackupAsync, against the file listing.
    /// </summary>
    public async Task<string> DownloadFileAsync(CloudFile file, string outputDirectory, CancellationToken cancellationToken = default)
    {
        var current = (await ListFilesAsync(cancellationToken)).FirstOrDefault(item => item.Id == file.Id)
            ?? throw new FileNotFoundException("El archivo ya no está disponible en esta cuenta.");
        return await DownloadAsync(current.Id, current.Name, current.DownloadUrl, current.Size, current.Sha256, outputDirectory, cancellationToken);
    }

    /// <summary>
    /// Unauthenticated call whose reply body is ignored. Failures arrive as the exceptions
    /// ReadResponseAsync throws.
    /// </summary>
    public async Task RegisterAsync(string displayName, string organizationName, string email, string password, CancellationToken cancellationToken = default)
    {
        await PublicRequestAsync("/v1/auth/register", new
        {
            email = email.Trim(),
            password,
            displayName = displayName.Trim(),
            organizationName = organizationName.Trim(),
            verificationClient = "web"
        }, cancellationToken);
    }

    /// <summary>
    /// Unauthenticated call like RegisterAsync. Only the trimmed address and the verification
    /// client are sent.
    /// </summary>
    public async Task ResendVerificationAsync(string email, CancellationToken cancellationToken = default)
    {
        await PublicRequestAsync("/v1/auth/resend-verification", new
        {
            email = email.Trim(),
            verificationClient = "web"
        }, cancellationToken);
    }

    public async Task DeleteBackupAsync(string id, CancellationToken cancellationToken = default)
    {
        // Parsing and re-formatting with "D" means only canonical GUID text reaches the path. For
        // example, "{A1B2...}" is sent in lowercase hyphenated form.
        if (!Guid.TryParse(id, out var parsed))
        {
            throw new ArgumentException("Ese respaldo no es válido.", nameof(id));
        }
        await AccountRequestAsync($"/v1/backups/{parsed:D}", cancellationToken, HttpMethod.Delete);
    }

    public async Task DeleteFileAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(id, out var parsed))
        {
            throw new ArgumentException("Ese archivo no es válido.", nameof(id));
        }
        await AccountRequestAsync($"/v1/files/{parsed:D}", cancellationToken, HttpMethod.Delete);
    }

    /// <summary>
    /// Dispatches on the action field: "list" pages templates, "get" reads one and "save" PUTs one.
    /// The GUID id is checked before the action name, so an unknown action without a valid id
    /// reports the id error.
    /// </summary>
    public Task<JsonElement> LayoutTemplatesAsync(JsonElement args, CancellationToken cancellationToken = default)
    {
        var action = RequiredText(args, "action");
        if (action == "list")
        {
            // An offset below 0 becomes 0. The limit defaults to 12 and is clamped to 1–50, so 200
            // becomes 50 and 0 becomes 1. A non-numeric value throws from GetInt32.
            var offset = args.TryGetProperty("offset", out var offsetValue) ? Math.Max(0, offsetValue.GetInt32()) : 0;
            var limit = args.TryGetProperty("limit", out var limitValue) ? Math.Clamp(limitValue.GetInt32(), 1, 50) : 12;
            return AccountRequestAsync(
                $"/v1/integrations/arcgis/layout-templates?offset={offset}&limit={limit}", cancellationToken);
        }

        if (!args.TryGetProperty("id", out var idValue) || !Guid.TryParse(idValue.GetString(), out var id))
        {
            throw new ArgumentException("Selecciona el ID válido de una plantilla.");
        }
        if (action == "get")
        {
            return AccountRequestAsync($"/v1/integrations/arcgis/layout-templates/{id:D}", cancellationToken);
        }
        if (action != "save")
        {
            throw new ArgumentException("Operación de plantilla no reconocida.");
        }
        // Cloned so the payload does not depend on the lifetime of the document that args came
        // from.
        var spec = args.GetProperty("spec").Clone();
        // 800 KB here means 819,200 bytes of UTF-8 raw JSON.
        if (Encoding.UTF8.GetByteCount(spec.GetRawText()) > 800 * 1024)
        {
            throw new InvalidDataException("La plantilla supera 800 KB.");
        }
        var payload = new Dictionary<string, object?>
        {
            ["name"] = RequiredText(args, "name"),
            ["description"] = OptionalText(args, "description") ?? "",
            ["spec"] = spec
        };
        // Sent only when given as a string. An absent or non-string revision leaves the key out.
        var revision = OptionalText(args, "revision");
        if (revision is not null)
        {
            payload["revision"] = revision;
        }
        return AccountRequestAsync($"/v1/integrations/arcgis/layout-templates/{id:D}", cancellationToken, HttpMethod.Put, payload);
    }

    /// <summary>
    /// Runs one authenticated JSON request. It refreshes first if the token is within 30 seconds of
    /// expiry, sends, and on a 401 refreshes and resends once. The captured revision is rechecked
    /// after each await, so a reply obtained for an old account or organization is never returned.
    /// </summary>
    private async Task<JsonElement> AccountRequestAsync(
        string path,
        CancellationToken cancellationToken,
        HttpMethod? method = null,
        object? payload = null)
    {
        var snapshot = CaptureSession();
        var session = snapshot.Session;
        if (session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            await RefreshAsync(session.AccessToken, snapshot.Revision, cancellationToken);
        }

        // Read again after a possible refresh, which swaps in a new session object under the same
        // revision.
        session = RequireSession(snapshot.Revision);
        var attemptedToken = session.AccessToken;
        using var first = await SendAccountAsync(path, session, cancellationToken, method, payload);
        HttpResponseMessage? retry = null;
        try
        {
            RequireRevision(snapshot.Revision);
            HttpResponseMessage response = first;
            if (first.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                await RefreshAsync(attemptedToken, snapshot.Revision, cancellationToken);
                // The payload is serialized again, giving the resent request its own content.
                retry = await SendAccountAsync(path, RequireSession(snapshot.Revision), cancellationToken, method, payload);
                response = retry;
                RequireRevision(snapshot.Revision);
            }
            // Throws for any non-success status; a second 401 becomes
            // CloudAuthenticationException.
            var body = await ReadResponseAsync(response, cancellationToken);
            RequireRevision(snapshot.Revision);
            return body;
        }
        finally
        {
            retry?.Dispose();
        }
    }

    /// <summary>
    /// Takes the token and organization id from the session passed in, not from _session, so both
    /// headers come from the same snapshot.
    /// </summary>
    private async Task<HttpResponseMessage> SendAccountAsync(
        string path,
        CloudSession session,
        CancellationToken cancellationToken,
        HttpMethod? method = null,
        object? payload = null)
    {
        // Disposing the request afterwards does not affect the reply, whose body SendAsync has
        // already buffered under its default completion option.
        using var request = new HttpRequestMessage(method ?? HttpMethod.Get, _baseUrl + path);
        if (payload is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Add("X-Organization-Id", session.OrganizationId);
        return await _apiHttp.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Exchanges the refresh token for new tokens under _refreshGate. If the stored token differs
    /// from the one that failed, another caller has already refreshed, and this returns at once. A
    /// refresh rejected with 401 clears the session and its file if it is still the same one, then
    /// throws a session-expired error.
    /// </summary>
    private async Task RefreshAsync(string attemptedToken, long revision, CancellationToken cancellationToken)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var session = RequireSession(revision);
            // Example: two requests fail with token A. The first refreshes to B; the second then
            // sees B ≠ A and returns without a second refresh call.
            if (session.AccessToken != attemptedToken)
            {
                return;
            }

            JsonElement body;
            // Only a 401 counts as an expired session. Other failures propagate and leave the
            // session in place.
            try
            {
                body = await PublicRequestAsync("/v1/auth/refresh", new
                {
                    token = session.RefreshToken
                }, cancellationToken);
            }
            catch (CloudAuthenticationException)
            {
                // If the session changed during the refresh, the change is reported instead of
                // signing anyone out.
                if (!ClearSessionIfCurrent(revision, session))
                {
                    throw AccountChanged();
                }
                throw new CloudAuthenticationException("Tu sesión venció. Inicia sesión nuevamente.");
            }
            RequireRevision(revision);
            var refreshed = session.Copy();
            ApplyTokens(refreshed, body);
            // Uses the same revision and previous session, so a login or switch that happened
            // meanwhile makes the save fail instead of being overwritten.
            await SaveSessionAsync(refreshed, revision, session, cancellationToken);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Unauthenticated POST used for login, registration, resending verification and refresh. It
    /// sends no token or organization header.
    /// </summary>
    private async Task<JsonElement> PublicRequestAsync(string path, object body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
        request.Headers.Accept.ParseAdd("application/json");
        request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await _apiHttp.SendAsync(request, cancellationToken);
        return await ReadResponseAsync(response, cancellationToken);
    }

    /// <summary>
    /// Turns a reply into a detached JsonElement or an exception. A 204 yields
    /// default(JsonElement), whose ValueKind is Undefined. For errors it uses error.message (cut to
    /// 600 characters) and error.code when present, otherwise the status number and
    /// CLOUD_REQUEST_FAILED. A 401 maps to CloudAuthenticationException and anything else to
    /// CloudApiException.
    /// </summary>
    private static async Task<JsonElement> ReadResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return default;
        }

        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
        }
        using (document)
        {
            if (!response.IsSuccessStatusCode)
            {
                var message = $"ZallaNor respondió {(int)response.StatusCode}.";
                if (document?.RootElement.TryGetProperty("error", out var error) == true
                    && OptionalText(error, "message") is { Length: > 0 } detail)
                {
                    message = detail.Length <= 600 ? detail : detail[..600];
                }
                var code = document?.RootElement.TryGetProperty("error", out var envelope) == true
                    ? OptionalText(envelope, "code") ?? "CLOUD_REQUEST_FAILED"
                    : "CLOUD_REQUEST_FAILED";
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new CloudAuthenticationException(message);
                }
                throw new CloudApiException(code, message, (int)response.StatusCode);
            }

            if (document is null)
            {
                throw new InvalidDataException("La nube devolvió una respuesta no válida.");
            }
            // Cloned because the document is disposed when this block ends.
            return document.RootElement.Clone();
        }
    }

    /// <summary>
    /// Fetches a service-supplied HTTPS URL, without account headers, into outputDirectory. It
    /// first checks the size range, a 64-digit hex hash and the URL. It then streams to a hidden
    /// .part file while counting and hashing, and moves the file into place only when both match.
    /// </summary>
    private async Task<string> DownloadAsync(string id, string name, string url, long size, string sha256, string outputDirectory, CancellationToken cancellationToken)
    {
        if (size <= 0 || size > MaximumDownloadBytes)
        {
            throw new InvalidDataException("El archivo excede el límite de descarga de 500 MB o está vacío.");
        }
        if (sha256 is null || sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException("El archivo no tiene una huella SHA-256 válida.");
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("La nube no proporcionó una dirección segura para descargar.");
        }

        var safeDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(safeDirectory);
        // GetFileName drops any directory part of the cloud name. Invalid characters then become
        // '_', and surrounding spaces and dots are trimmed, so "../a?b.zip " becomes "a_b.zip".
        var safeName = Path.GetFileName(name);
        safeName = string.Concat(safeName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "ZallaNor.zip";
        }
        // Long names keep their extension: a 200-character name ending in ".gpkg" becomes its
        // first 140 characters plus ".gpkg", 145 in all.
        if (safeName.Length > 160)
        {
            safeName = safeName[..140] + Path.GetExtension(safeName);
        }

        // The id's letters and digits, at most 32, prefix the file, so a hyphenated 36-character
        // GUID gives its 32 hex digits. An id with none of them is replaced by a random GUID.
        var visibleId = string.Concat(id.Where(char.IsLetterOrDigit));
        if (visibleId.Length == 0)
        {
            visibleId = Guid.NewGuid().ToString("N");
        }
        var destination = Path.Combine(safeDirectory, $"{visibleId[..Math.Min(visibleId.Length, 32)]}_{safeName}");
        // The leading dot and random name keep partial files apart from finished ones.
        var temporary = Path.Combine(safeDirectory, $".zallanor-{Guid.NewGuid():N}.part");
        try
        {
            // Disposed when the try block ends, whether the download succeeded or threw.
            using var response = await DownloadResponseAsync(uri, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"No se pudo descargar el archivo ({(int)response.StatusCode}). Actualiza la lista e inténtalo de nuevo.");
            }
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength != size)
            {
                throw new InvalidDataException("El tamaño del archivo no coincide con el anunciado por ZallaNor.");
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            var buffer = new byte[81920];
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, FileOptions.Asynchronous))
            {
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > size || total > MaximumDownloadBytes)
                    {
                        throw new InvalidDataException("La descarga supera el tamaño esperado.");
                    }
                    digest.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await target.FlushAsync(cancellationToken);
            }

            // Catches a body that ended early, which the size check inside the loop cannot see.
            if (total != size)
            {
                throw new InvalidDataException("La descarga quedó incompleta.");
            }
            var expected = Convert.FromHexString(sha256);
            var actual = digest.GetHashAndReset();
            // Compares the two 32-byte digests in constant time.
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                throw new InvalidDataException("La huella SHA-256 no coincide. El archivo descargado no se importará.");
            }
            // Replaces any earlier download with the same id prefix and name.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        finally
        {
            // Runs after both success and failure. Only a failed or rejected download leaves the
            // temporary file behind to delete.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Follows up to five redirects by hand, so at most six requests, because the download client
    /// does not follow them. Each hop must stay HTTPS without user info, and a relative Location
    /// resolves against the current URL. Completing on headers lets the caller stream the body.
    /// </summary>
    private async Task<HttpResponseMessage> DownloadResponseAsync(Uri uri, CancellationToken cancellationToken)
    {
        const int maximumRedirects = 5;
        for (var redirects = 0; redirects <= maximumRedirects; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            var response = await _downloadHttp.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            var statusCode = (int)response.StatusCode;
            var isRedirect = statusCode is 301 or 302 or 303 or 307 or 308;
            if (!isRedirect)
            {
                return response;
            }
            var location = response.Headers.Location;
            // Each redirect reply is disposed before moving on. Only the final reply is returned,
            // and the caller disposes it.
            response.Dispose();
            if (location is null)
            {
                throw new InvalidDataException("La descarga devolvió una redirección no válida.");
            }
            uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidDataException("La descarga redirigió a una dirección no segura.");
            }
        }
        throw new InvalidDataException("La descarga devolvió demasiadas redirecciones.");
    }

    /// <summary>
    /// With a revision, throws AccountChanged if the counter has moved; without one, it only
    /// requires a signed-in session. The lock is reentrant, so CaptureSession can call this while
    /// already holding it.
    /// </summary>
    private CloudSession RequireSession(long? revision = null)
    {
        lock (_sessionSync)
        {
            if (revision != null && revision.Value != _sessionRevision)
            {
                throw AccountChanged();
            }
            return _session ?? throw new CloudAuthenticationException("Inicia sesión en tu cuenta ZallaNor.");
        }
    }

    /// <summary>
    /// Takes the session and the revision under one lock, so the pair always matches.
    /// </summary>
    private (CloudSession Session, long Revision) CaptureSession()
    {
        lock (_sessionSync)
        {
            return (RequireSession(), _sessionRevision);
        }
    }

    /// <summary>
    /// Increments first and returns the new value with the session current at that moment. Callers
    /// later pass both to SaveSessionAsync as the expected state.
    /// </summary>
    private (long Revision, CloudSession? Session) BeginSessionChange()
    {
        lock (_sessionSync)
        {
            return (++_sessionRevision, _session);
        }
    }

    private void RequireRevision(long revision)
    {
        lock (_sessionSync)
        {
            if (_sessionRevision != revision)
            {
                throw AccountChanged();
            }
        }
    }

    /// <summary>
    /// A 403 CloudApiException with code ACCOUNT_CHANGED, which lets callers tell it apart from
    /// server errors by its code.
    /// </summary>
    private static CloudApiException AccountChanged() => new(
        "ACCOUNT_CHANGED",
        "La cuenta o la organización cambió durante la consulta. Actualiza la conexión.",
        403);

    /// <summary>
    /// Expiry is computed from the local clock, so expiresIn 3600 gives now plus one hour. A
    /// missing or unparseable refreshExpiresAt is stored as null.
    /// </summary>
    private static void ApplyTokens(CloudSession session, JsonElement body)
    {
        session.AccessToken = RequiredText(body, "accessToken");
        session.RefreshToken = RequiredText(body, "refreshToken");
        session.AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(body.GetProperty("expiresIn").GetInt32());
        session.RefreshExpiresAt = DateTimeOffset.TryParse(OptionalText(body, "refreshExpiresAt"), out var value)
            ? value : null;
    }

    /// <summary>
    /// Serializes the session, passes the bytes through WindowsCredentialProtection.Protect and
    /// writes them to a unique temporary file. Then, under the lock, it checks that the revision
    /// and the current session object are the expected ones before moving the file over the session
    /// file and publishing the object. Both byte buffers are zeroed and a leftover temporary file
    /// is removed in every case.
    /// </summary>
    private async Task SaveSessionAsync(
        CloudSession session, long revision, CloudSession? previous, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session, JsonOptions);
        byte[]? protectedBytes = null;
        var temporary = _sessionFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            protectedBytes = WindowsCredentialProtection.Protect(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionFilePath)!);
            await File.WriteAllBytesAsync(temporary, protectedBytes, cancellationToken);
            lock (_sessionSync)
            {
                // ReferenceEquals catches a refresh that replaced the session under the same
                // revision.
                if (_sessionRevision != revision || !ReferenceEquals(_session, previous))
                {
                    throw AccountChanged();
                }
                // The file move and the in-memory swap happen in one locked step, so disk and
                // memory agree.
                File.Move(temporary, _sessionFilePath, overwrite: true);
                _session = session;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            if (protectedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Clears the session only if nothing changed since the refresh began. Bumping the revision
    /// makes every in-flight request fail with AccountChanged, and the session file is removed.
    /// </summary>
    private bool ClearSessionIfCurrent(long revision, CloudSession previous)
    {
        lock (_sessionSync)
        {
            if (_sessionRevision != revision || !ReferenceEquals(_session, previous))
            {
                return false;
            }
            _sessionRevision++;
            _session = null;
            if (File.Exists(_sessionFilePath))
            {
                File.Delete(_sessionFilePath);
            }
            return true;
        }
    }

    /// <summary>
    /// Any missing or non-string field becomes an InvalidDataException that names the field.
    /// </summary>
    private static string RequiredText(JsonElement item, string name)
        => OptionalText(item, name) ?? throw new InvalidDataException($"La nube no devolvió el campo {name}.");

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-string value, such as a
    /// numeric id or JSON null.
    /// </summary>
    private static string? OptionalText(JsonElement item, string name)
    {
        return item.ValueKind == JsonValueKind.Object
               && item.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
    }

    /// <summary>
    /// Keeps only an object value, cloned so it outlives the reply; anything else gives null.
    /// </summary>
    private static JsonElement? Metadata(JsonElement item)
    {
        return item.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object
            ? metadata.Clone()
            : null;
    }

    /// <summary>
    /// Disposes the HTTP client only when this instance created it. The download client and the
    /// refresh gate are always disposed.
    /// </summary>
    public void Dispose()
    {
        if (_ownsApiHttp)
        {
            _apiHttp.Dispose();
        }
        _downloadHttp.Dispose();
        _refreshGate.Dispose();
    }

    /// <summary>
    /// Mutable session state serialized to the session file. Code here never changes the live
    /// instance: updates build a new object or a Copy and swap it in through SaveSessionAsync.
    /// </summary>
    private sealed class CloudSession
    {
        public CloudSession()
        {
        }

        public string BaseUrl { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset AccessExpiresAt { get; set; }
        public DateTimeOffset? RefreshExpiresAt { get; set; }
        public string Email { get; set; } = "";
        public string UserId { get; set; } = "";
        public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
        public string OrganizationId { get; set; } = "";
        public string OrganizationName { get; set; } = "";
        public CloudOrganization[] Organizations { get; set; } = [];

        /// <summary>
        /// Shallow copy: the Organizations array is shared between copies, and no code here writes
        /// into it.
        /// </summary>
        public CloudSession Copy()
        {
            return new CloudSession
            {
                BaseUrl = BaseUrl,
                AccessToken = AccessToken,
                RefreshToken = RefreshToken,
                AccessExpiresAt = AccessExpiresAt,
                RefreshExpiresAt = RefreshExpiresAt,
                Email = Email,
                UserId = UserId,
                SessionId = SessionId,
                OrganizationId = OrganizationId,
                OrganizationName = OrganizationName,
                Organizations = Organizations
            };
        }
    }
}
