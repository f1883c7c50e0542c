/*
 * Runs the add-in's process-wide bridge. A single instance listens on a fixed loopback TCP port
 * and reads one JSON request line per connection. It checks a 64-hex-digit token kept in the data
 * folder, then runs the named command on the WPF dispatcher one request at a time and writes back
 * one JSON reply line. Commands cover cloud listings, layer previews cached in memory for 30
 * minutes, layer imports, script execution and layout element selection; sign-in and two
 * permission flags read from a JSON file gate them. Start and a 5-second watchdog keep the
 * listener alive, restore the cloud session and retry assistant setup with backoff. Setup copies
 * the bundled connector scripts to the data folder and rewrites one server entry in each assistant
 * config found, using temp-file moves, hash checks and timestamped backups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ArcGIS.Desktop.Core;

namespace ZallaNor.ArcGISPro.Services;

public sealed class AddinRuntime
{
    /// <summary>
    /// Fixed loopback port, also written into each assistant config as ARCGIS_MCP_PORT, so the
    /// listener and the connector must agree on it.
    /// </summary>
    public const int Port = 27172;
    /// <summary>
    /// Root folder for the token, permissions, logs, connector copies and config backups; the
    /// constructor creates it before anything is written there.
    /// </summary>
    public string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZallaNorArcGISPro");
    public string DownloadsDirectory => Path.Combine(DataDirectory, "Descargas");
    public string RpcDirectory => Path.Combine(DataDirectory, "rpc");
    /// <summary>
    /// Folder of the running add-in assembly; the bundled connector scripts, the plugin folder and
    /// the import toolbox are looked up relative to it.
    /// </summary>
    public string InstallDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
    public CloudClient Cloud { get; }
    internal ArcGisUpdater Updates { get; }
    /// <summary>
    /// Holds the last text passed to SetStatus, so the panel can read it directly or follow
    /// StatusChanged.
    /// </summary>
    public string Status { get; private set; } = "Preparando conexión…";
    /// <summary>
    /// Set once in the constructor and never changed afterwards.
    /// </summary>
    public string Token { get; }
    /// <summary>
    /// Read from disk on every access, so a change made by SetMcpCatalogAsync is seen at once. Only
    /// the trimmed text "full" counts; a missing file or any other content means the compact
    /// catalog.
    /// </summary>
    public bool FullMcpCatalog => File.Exists(Path.Combine(DataDirectory, "mcp-profile.txt")) && File.ReadAllText(Path.Combine(DataDirectory, "mcp-profile.txt")).Trim() == "full";

    public async Task SetMcpCatalogAsync(bool full)
    {
        var path = Path.Combine(DataDirectory, "mcp-profile.txt");
        // The profile goes to a unique temp file that is then moved over the real one, so a reader
        // never sees a half-written value; the finally removes the temp file if the move did not
        // happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, full ? "full" : "compact"); File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
        // Reconfiguring rewrites ARCGIS_MCP_PROFILE in each assistant config from FullMcpCatalog,
        // which now returns the new value.
        await ConnectClaudeAsync(false);
        SetStatus("Modo " + (full ? "catálogo completo" : "eficiente") + " preparado. Reinicia Claude una vez para aplicarlo; todas las operaciones siguen disponibles.");
    }

    public string PermissionsPath => Path.Combine(DataDirectory, "permisos-claude.json");
    public string ActivityLogPath => Path.Combine(DataDirectory, "actividad-claude.log");

    public (bool Modify, bool Code) ClaudePermissions
    {
        get
        {
            // Both flags default to true. A missing or unreadable file, invalid JSON, a non-object
            // root or a missing key all allow everything. A value that cannot be read as a boolean
            // throws one of the caught exceptions and also yields (true, true).
            try { if (JsonNode.Parse(File.ReadAllText(PermissionsPath)) is JsonObject o) return (o["modificar"]?.GetValue<bool>() ?? true, o["codigo"]?.GetValue<bool>() ?? true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException) { }
            return (true, true);
        }
    }

    public void SetClaudePermissions(bool modify, bool code)
    {
        // Uses the same key names ClaudePermissions reads; the file is written without a
        // byte-order mark through a temp file and an overwriting move.
        var json = new JsonObject { ["modificar"] = modify, ["codigo"] = code }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        var temp = PermissionsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, json, new UTF8Encoding(false)); File.Move(temp, PermissionsPath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        Log($"Permisos de Claude: modificar={modify} codigo={code}");
    }

    /// <summary>
    /// True while a listener object is held. AcceptAsync clears it after a failure and Stop clears
    /// it on exit, which is how the watchdog knows to call Start again.
    /// </summary>
    public bool IsListening => _listener is not null;
    /// <summary>
    /// Local time of the last request that passed the token check; rejected requests do not update
    /// it.
    /// </summary>
    public DateTimeOffset? LastClientSeen { get; private set; }
    /// <summary>
    /// Admits one request into DispatchAsync at a time, so commands never overlap on the dispatcher
    /// and the preview cache is not used concurrently.
    /// </summary>
    readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Guards _cloudRestore so parallel callers of EnsureCloudSessionAsync see and share one
    /// restore task.
    /// </summary>
    readonly object _cloudRestoreLock = new();
    /// <summary>
    /// Starts true so the first Start tries to prepare the assistant; a successful
    /// ConnectClaudeAsync clears it and automatic setup stops.
    /// </summary>
    bool _claudeConfigurationPending = true;
    /// <summary>
    /// Preview cache keyed by a 32-character GUID id. Entries older than 30 minutes count as
    /// expired, and at most 50 are kept.
    /// </summary>
    readonly Dictionary<string, (DateTimeOffset Created, IReadOnlyList<LayerSource> Sources)> _previews = new();
    TcpListener? _listener;
    CancellationTokenSource? _stop;
    Timer? _watchdog;
    bool _shutdown;
    Task? _cloudRestore;
    /// <summary>
    /// _claudeSetupRunning blocks overlapping automatic setups across watchdog ticks. The retry
    /// time and delay below hold the backoff, and the last error keeps a repeated message from
    /// being logged on every retry.
    /// </summary>
    bool _claudeSetupRunning;
    DateTimeOffset _claudeConfigurationRetryAt;
    int _claudeConfigurationRetryDelay;
    string? _lastClaudeConfigurationError;
    /// <summary>
    /// Hash of the config content last copied to a backup, so identical content is not backed up
    /// twice in a row.
    /// </summary>
    string? _lastClaudeBackupHash;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// The only instance in the process; the private constructor runs on first use of Current.
    /// </summary>
    public static AddinRuntime Current { get; } = new AddinRuntime();

    private AddinRuntime()
    {
        // The folders are created before the background task or the token code below write into
        // them.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(DownloadsDirectory);
        Directory.CreateDirectory(RpcDirectory);
        // Start-up chores run on a pool thread. Each step has its own try, so a failure is logged
        // and the next step still runs.
        _ = Task.Run(() =>
        {
            // Only non-empty cleanups are logged, with bytes shown in megabytes; for example
            // 5,242,880 bytes prints as 5.0.
            try { var r = DownloadsCleanup.Run(DownloadsDirectory, DateTime.UtcNow); if (r.Folders + r.Files > 0) Log($"Descargas: se borraron {r.Folders} carpetas y {r.Files} paquetes viejos ({r.Bytes / 1048576.0:N1} MB)."); }
            catch (Exception e) { Log("Limpieza de descargas: " + e.Message); }
            // Install or update the bundled QGIS plugin for every installed QGIS version, unless the
            // user removed it on this computer.
            try
            {
                var qgisPlugin = Path.Combine(InstallDirectory, "Qgis", "zallanor");
                // When the file at OptOutPath exists, the plugin is left as it is and only a log
                // line is written.
                if (File.Exists(QgisPluginInstaller.OptOutPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))))
                    Log("QGIS: no se toca; ZallaNor para QGIS se desinstaló en esta computadora.");
                else if (Directory.Exists(qgisPlugin))
                {
                    // Installed major versions are looked up under both program-files roots and
                    // passed to the installer together with the roaming profile root.
                    var majors = QgisPluginInstaller.InstalledMajors(new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    });
                    var q = QgisPluginInstaller.Run(qgisPlugin, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QGIS"), majors);
                    // Logs only when something was installed, updated or enabled, or problems were
                    // reported; a run where every profile is already current stays silent.
                    if (q.Installed + q.Updated + q.Enabled > 0 || q.Problems.Count > 0)
                        Log($"QGIS: {q.Installed} perfiles nuevos, {q.Updated} actualizados, {q.Current} al día, {q.Enabled} activados." + (q.Problems.Count > 0 ? " " + string.Join(" ", q.Problems) : ""));
                }
            }
            catch (Exception e) { Log("Complemento de QGIS: " + e.Message); }
            try
            {
                // Three-part version, e.g. 1.4.2 for assembly version 1.4.2.0. GetResult blocks,
                // which only holds up this pool thread.
                var version = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);
                // RunAsync gets the data folder, the version, the current UTC time and a delegate
                // that sends the body; only a true result is logged.
                if (InstallPulse.RunAsync(DataDirectory, version, DateTimeOffset.UtcNow, body => InstallPulse.SendAsync(Environment.GetEnvironmentVariable("ZALLANOR_API_URL") ?? "https://api.fieldcloud.example", version, body)).GetAwaiter().GetResult())
                    Log("Pulso de instalación enviado.");
            }
            catch (Exception e) { Log("Pulso de instalación: " + e.Message); }
        });
        var tokenPath = Path.Combine(DataDirectory, "bridge-token.txt");
        var existing = File.Exists(tokenPath) ? File.ReadAllText(tokenPath).Trim() : "";
        // A saved token is reused only if it is exactly 64 hex digits in either case. Otherwise 32
        // random bytes become a new 64-character uppercase hex token, so an empty, short or edited
        // file is replaced.
        Token = existing.Length == 64 && existing.All(Uri.IsHexDigit)
            ? existing
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Writes the token back only if the file differs, so the connector reading
        // ARCGIS_MCP_TOKEN_FILE sees the same value the listener checks.
        PersistBridgeToken();
        // The cloud client keeps its session in sesion.bin in the data folder; the updater shares
        // that client and logs through Log.
        Cloud = new CloudClient(Path.Combine(DataDirectory, "sesion.bin"), Environment.GetEnvironmentVariable("ZALLANOR_API_URL") ?? CloudClient.DefaultBaseUrl);
        Updates = new ArcGisUpdater(Cloud, DataDirectory, Assembly.GetExecutingAssembly().GetName().Version!.ToString(3), Log, null);
    }

    public async Task ConnectClaudeAsync(bool open = false)
    {
        // Python setup reports progress through SetStatus. If Stop ran while setup was awaited,
        // the config files are left untouched.
        var python = await ClaudeConnector.EnsurePythonAsync(SetStatus);
        if (_shutdown) return;
        var message = ConfigureClaude(python);
        // Clearing the flag here also covers manual calls, so the watchdog does not repeat a setup
        // that already succeeded.
        _claudeConfigurationPending = false;
        // With open set, the text returned by OpenClaude is appended to the setup message.
        SetStatus(open ? message + " " + ClaudeConnector.OpenClaude() : message);
    }

    public void SetStatus(string text)
    {
        Status = text;
        // Subscribers run synchronously on whichever thread called SetStatus.
        StatusChanged?.Invoke(text);
    }

    public void Start()
    {
        // Resets the shutdown flag so that a Start after Stop can run the watchdog and setup
        // again.
        _shutdown = false;
        // Each Start asks for the cloud session. EnsureCloudSessionAsync shares an in-flight
        // restore, so repeated watchdog restarts do not launch parallel restores.
        _ = RestoreCloudForStartupAsync();
        // Created once and kept until Stop; it first fires after 5 s and then every 5 s. The
        // callback runs on a pool thread and hops to the WPF dispatcher, where it checks _shutdown
        // again because Stop may have run in between.
        _watchdog ??= new Timer(_ =>
        {
            if (_shutdown || Application.Current is null) return;
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_shutdown) return;
                // A lost listener is restarted. While listening, a tick only retries assistant
                // setup when it is still pending and its backoff time has passed.
                if (!IsListening) Start();
                else TryConfigureClaudeAutomatically(DateTimeOffset.UtcNow);
                Updates.TryCheck(DateTimeOffset.UtcNow);
            });
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        // Already listening, so there is nothing to open; pending setup just gets another chance.
        if (IsListening)
        {
            TryConfigureClaudeAutomatically(DateTimeOffset.UtcNow);
            return;
        }
        try
        {
            // Bound to the loopback address, so only processes on this computer can connect.
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
            _stop = new CancellationTokenSource();
            // The accept loop runs unobserved and reports its own failures through Log and
            // SetStatus.
            _ = AcceptAsync(listener, _stop.Token);
            SetStatus("Conexión lista · recuperación automática activa");
            TryConfigureClaudeAutomatically(DateTimeOffset.UtcNow);
        }
        catch (SocketException)
        {
            // Avoid flooding ArcGIS Pro's log while the port is busy; the watchdog keeps trying.
            SetStatus("Esperando que se libere la conexión · volveremos a intentarlo automáticamente");
        }
    }

    /// Restores the saved cloud session. Concurrent callers share the same in-flight task, and a
    /// failed or cancelled attempt is started again on the next call.
    public Task EnsureCloudSessionAsync()
    {
        lock (_cloudRestoreLock)
        {
            if (Cloud.IsSignedIn) return Task.CompletedTask;
            if (_cloudRestore is { IsFaulted: true } or { IsCanceled: true }) _cloudRestore = null;
            return _cloudRestore ??= Cloud.RestoreSessionAsync();
        }
    }

    private async void TryConfigureClaudeAutomatically(DateTimeOffset now)
    {
        // Returns early while an earlier attempt is still awaiting Python setup, when nothing is
        // pending, or before the backoff time.
        if (_claudeSetupRunning || !_claudeConfigurationPending || now < _claudeConfigurationRetryAt) return;
        _claudeSetupRunning = true;
        try
        {
            await ConnectClaudeAsync();
            // A nonzero delay means an earlier attempt failed, so success after it gets its own
            // status message.
            var recovering = _claudeConfigurationRetryDelay > 0;
            _claudeConfigurationPending = false;
            _claudeConfigurationRetryDelay = 0;
            _lastClaudeConfigurationError = null;
            if (recovering) SetStatus("Conexión lista · configuración de Claude recuperada automáticamente");
        }
        catch (Exception e)
        {
            // Backoff starts at 5 s, doubles and is capped at 30 s, so successive failures wait 5,
            // 10, 20, 30, 30 seconds; a later success resets it to 0.
            _claudeConfigurationRetryDelay = _claudeConfigurationRetryDelay == 0 ? 5 : Math.Min(30, _claudeConfigurationRetryDelay * 2);
            _claudeConfigurationRetryAt = now.AddSeconds(_claudeConfigurationRetryDelay);
            // The same message is logged only once, while the status always shows the current
            // delay.
            if (_lastClaudeConfigurationError != e.Message) Log("Configurar Claude: " + e.Message);
            _lastClaudeConfigurationError = e.Message;
            SetStatus($"ArcGIS conectado · no se pudo preparar Claude: {e.Message} Reintentaremos automáticamente en {_claudeConfigurationRetryDelay} s.");
        }
        finally { _claudeSetupRunning = false; }
    }

    private async Task RestoreCloudForStartupAsync()
    {
        // Start-up restore failures are only logged; commands that need an account call
        // EnsureSignedInAsync, which tries the restore again.
        try { await EnsureCloudSessionAsync(); }
        catch (Exception e) { Log("Restaurar cuenta: " + e.Message); }
    }

    public async Task EnsureSignedInAsync()
    {
        await EnsureCloudSessionAsync();
        // EnsureCloudSessionAsync can finish without a session. This turns that case into the
        // LOGIN_REQUIRED reply, which HandleClientAsync maps from CloudAuthenticationException.
        if (!Cloud.IsSignedIn) throw new CloudAuthenticationException("Inicia sesión con tu cuenta ZallaNor en el panel de ArcGIS Pro. Crear la cuenta es gratis.");
    }

    public void Stop()
    {
        // Set first so that queued watchdog callbacks and a running Python setup see the shutdown
        // and do nothing.
        _shutdown = true;
        Updates.ApplyOnExit();
        _watchdog?.Dispose();
        _watchdog = null;
        // Cancelling ends the accept loop and any request still waiting for _operations; stopping
        // the listener closes the socket.
        _stop?.Cancel();
        _listener?.Stop();
        _listener = null;
        SetStatus("Conexión cerrada al salir de ArcGIS Pro");
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Each connection is handled without awaiting, so a slow client does not hold up
                // accepting others; commands are still serialized later by _operations.
                var client = await listener.AcceptTcpClientAsync(stop);
                _ = HandleClientAsync(client, stop);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // A failure after Stop is expected and ignored. Otherwise clearing _listener lets the
            // watchdog reopen the port on its next tick.
            if (!stop.IsCancellationRequested)
            {
                Log("Listener: " + e.Message);
                // Only this listener may clear shared state; a late failure from a stopped listener
                // must never overwrite or disable a newer concurrent run.
                if (ReferenceEquals(_listener, listener))
                {
                    listener.Stop();
                    _listener = null;
                }
                SetStatus("Recuperando conexión automáticamente…");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken stop)
    {
        string command;
        JsonElement args;
        // Handles one request and one reply per connection; the client is closed when this block
        // ends, on every path.
        using (client)
        {
            StreamWriter? writer = null;
            try
            {
                using var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // The 30-second deadline covers only reading the request line. Waiting for and
                // running the command is bounded only by the shutdown token. A timeout is
                // swallowed below, so the client gets no reply.
                readDeadline.CancelAfter(TimeSpan.FromSeconds(30));
                var stream = client.GetStream();
                // Reader and writer both leave the network stream open, so disposing one does not
                // close the socket the other still needs. UTF-8 without a BOM keeps each reply a
                // bare JSON line.
                using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                var line = await ReadBoundedLineAsync(reader, readDeadline.Token);
                using var doc = JsonDocument.Parse(line);
                string? raw = doc.RootElement.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
                // A request is rejected when its token does not match and either a token was
                // supplied or LocalClientAuthorization does not accept the connecting client. A
                // request with no token or an empty one therefore proceeds only when that client
                // check accepts it.
                if (!IsTokenValid(raw)
                    && (!string.IsNullOrEmpty(raw) || !LocalClientAuthorization.IsTrustedClaudeClient(client)))
                {
                    // Rewrites the token file if it differs, so the client can reload the current
                    // value before retrying.
                    PersistBridgeToken();
                    await writer.WriteLineAsync(JsonSerializer.Serialize<object>(new { status = "error", code = "UNAUTHORIZED", executed = false, message = "La credencial local de este cliente no coincide con ArcGIS. El archivo de conexión se ha actualizado; recarga la integración de Claude. No se ejecutó la orden." }));
                    return;
                }
                command = doc.RootElement.GetProperty("command").GetString() ?? "";
                LastClientSeen = DateTimeOffset.Now;
                // params is cloned so it stays usable apart from doc's buffers; a request without
                // params gets an empty JSON object.
                args = doc.RootElement.TryGetProperty("params", out var p) ? p.Clone() : JsonSerializer.SerializeToElement(new { });
                // Waiting before the dispatcher call keeps at most one command running. The
                // finally releases the slot even when the command throws.
                await _operations.WaitAsync(stop);
                object result;
                // InvokeAsync yields the Task that DispatchAsync returns. The first await waits
                // for the dispatcher to run the call, and the second waits for the command itself,
                // whose continuations stay on the UI thread.
                try { result = await await Application.Current.Dispatcher.InvokeAsync(() => DispatchAsync(command, args)).Task; }
                finally { _operations.Release(); }
                RecordActivity(command, args, JsonSerializer.SerializeToElement(result));
                await writer.WriteLineAsync(JsonSerializer.Serialize(result));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Log("Request: " + e.Message);
                try
                {
                    // A fresh writer is created because the exception may have occurred before the
                    // first one existed.
                    writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                    // A CloudApiException passes its own code, a missing sign-in becomes
                    // LOGIN_REQUIRED, an HTTP failure becomes CLOUD_UNAVAILABLE, and anything else
                    // is REQUEST_FAILED. For example, an unknown command throws
                    // InvalidOperationException and is answered as REQUEST_FAILED.
                    string code = e is CloudApiException cloud ? cloud.Code
                        : e is CloudAuthenticationException ? "LOGIN_REQUIRED"
                        : e is HttpRequestException ? "CLOUD_UNAVAILABLE" : "REQUEST_FAILED";
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { status = "error", code, message = e.Message }));
                }
                catch { }
            }
        }
    }

    // StreamReader.ReadLine cannot be bounded and may wait indefinitely; this reads one character at a
    // time and enforces a ceiling of 8 M characters per request.
    private static async Task<string> ReadBoundedLineAsync(StreamReader reader, CancellationToken cancel)
    {
        var builder = new StringBuilder();
        var one = new char[1];
        // Reads until '\n'; a preceding '\r' stays in the text, and JsonDocument.Parse accepts it
        // as whitespace. The limit is checked after each append, so 8,388,608 characters pass and
        // one more throws.
        while (await reader.ReadAsync(one.AsMemory(), cancel) > 0)
        {
            if (one[0] == '\n') return builder.ToString();
            builder.Append(one[0]);
            if (builder.Length > 8 * 1024 * 1024) throw new InvalidDataException("Solicitud demasiado grande.");
        }
        // The stream ended before a newline, so a request without a trailing newline is refused
        // rather than parsed.
        throw new InvalidDataException("La solicitud no termina con un salto de línea.");
    }

    private bool IsTokenValid(string? supplied)
    {
        // A missing token property or a JSON null fails here; HandleClientAsync then decides
        // whether the local client check may still admit the request.
        if (supplied is null) return false;
        var suppliedBytes = Encoding.UTF8.GetBytes(supplied);
        var expected = Encoding.UTF8.GetBytes(Token);
        // Lengths must match. FixedTimeEquals then compares every byte, taking the same time
        // wherever the bytes differ.
        return suppliedBytes.Length == expected.Length && CryptographicOperations.FixedTimeEquals(suppliedBytes, expected);
    }

    private async Task<object> DispatchAsync(string command, JsonElement args)
    {
        // Every command except the two status ones needs a signed-in account; a failed check
        // throws and reaches the client as LOGIN_REQUIRED.
        if (command is not ("ping" or "zallanor_status")) await EnsureSignedInAsync();
        // Permissions are read from disk on each request, so a toggle in the panel applies to the
        // next command without a restart.
        var permissions = ClaudePermissions;
        if (command == "execute_code" && !permissions.Code)
            return new { status = "error", code = "PERMISSION_DENIED", executed = false, message = "La ejecución de código está desactivada en los permisos de Claude del panel ZallaNor. No se ejecutó la orden." };
        // The Modify flag covers the four commands that change the map or project; execute_code
        // depends only on the Code flag.
        if (command is "apply_symbology" or "add_vector_layer" or "add_raster_layer" or "zallanor_import" && !permissions.Modify)
            return new { status = "error", code = "PERMISSION_DENIED", executed = false, message = "Las modificaciones están desactivadas en los permisos de Claude del panel ZallaNor. No se ejecutó la orden." };
        switch (command)
        {
            case "ping":
                return new { status = "success", message = "ZallaNor ArcGIS Pro listo", version = Updates.CurrentVersion, signed_in = Cloud.IsSignedIn, access = "gratis" };
            case "layout_templates":
                {
                    var catalog = await Cloud.LayoutTemplatesAsync(args);
                    return new { status = "success", data = catalog };
                }
            case "select_layout_elements":
                // Layout and element calls run inside QueuedTask.Run, the SDK's worker queue for
                // project and layout access.
                return await ArcGIS.Desktop.Framework.Threading.Tasks.QueuedTask.Run<object>(() =>
                {
                    var name = args.GetProperty("layout").GetString();
                    var layout = ArcGIS.Desktop.Core.Project.Current.GetItems<ArcGIS.Desktop.Layouts.LayoutProjectItem>()
                        .Where(item => item.Name == name).ToArray();
                    // The name must match exactly one layout item: none gives LAYOUT_NOT_FOUND,
                    // and two or more give AMBIGUOUS_LAYOUT.
                    if (layout.Length != 1) return new { status = "error", code = layout.Length > 1 ? "AMBIGUOUS_LAYOUT" : "LAYOUT_NOT_FOUND", message = "Indica el nombre exacto de un diseño único." };
                    var active = layout[0].GetLayout();
                    var container = active as ArcGIS.Desktop.Mapping.IElementContainer;
                    // Repeated names are collapsed, and each remaining name must match exactly one
                    // element in the flattened tree. For example, two elements both named Title
                    // make the request fail with ELEMENT_NOT_FOUND.
                    var requested = args.GetProperty("elements").EnumerateArray().Select(item => item.GetString() ?? "").Distinct().ToArray();
                    var flat = container!.GetFlattenedElements();
                    if (requested.Length == 0 || requested.Any(value => flat.Count(element => element.Name == value) != 1))
                        return new { status = "error", code = "ELEMENT_NOT_FOUND", message = "Elige nombres únicos de elementos existentes." };
                    // The current selection is cleared first, so only the requested elements end
                    // up selected.
                    container.UnselectElements(container.GetSelectedElements().Select(element => element.Name), true, true);
                    container.SelectElements(requested, true, true);
                    return new { status = "success", data = new { layout = active.Name, selected = requested }, affected = new { project = ArcGIS.Desktop.Core.Project.Current.Path, layout = active.Name } };
                });
            case "execute_code":
                {
                    var code = args.GetProperty("code").GetString() ?? "";
                    // result_file is passed on only when it is present; the importer runs the code
                    // and builds the reply.
                    return await ArcGisImporter.RunCodeAsync(code, args.TryGetProperty("result_file", out var result) ? result.GetString() : null);
                }
            case "add_vector_layer":
            case "add_raster_layer":
                {
                    var path = args.GetProperty("path").GetString();
                    // Both layer commands share this path; the optional display name goes to
                    // AddLayerAsync, which builds the reply.
                    return await ArcGisImporter.AddLayerAsync(path, args.TryGetProperty("name", out var nameProperty) ? nameProperty.GetString() : null);
                }
            case "apply_symbology":
                {
                    // The layer name and .lyrx path are quoted with the JSON serializer before
                    // they go into the snippet. The snippet raises unless exactly one layer in the
                    // active map, or the first map, has that name.
                    string code = "import arcpy\n" +
                                  "p = arcpy.mp.ArcGISProject('CURRENT')\n" +
                                  "m = p.activeMap or p.listMaps()[0]\n" +
                                  "ls = [l for l in m.listLayers() if l.name == " + System.Text.Json.JsonSerializer.Serialize(args.GetProperty("layer").GetString()) + "]\n" +
                                  "if len(ls) != 1: raise ValueError('Indica el nombre exacto de una capa unica')\n" +
                                  "arcpy.management.ApplySymbologyFromLayer(ls[0], " + System.Text.Json.JsonSerializer.Serialize(args.GetProperty("lyrx_path").GetString()) + ")\n";
                    return await ArcGisImporter.RunCodeAsync(code, null);
                }
            case "zallanor_status":
                // Refreshes the session even though this command needs no sign-in, so connected
                // reflects a saved session restored on demand.
                await EnsureCloudSessionAsync();
                return new { status = "success", data = new { connected = Cloud.IsSignedIn, access = "gratis", email = Cloud.Email, organization = Cloud.OrganizationName, port = Port, downloads = DownloadsDirectory } };
            case "zallanor_list_cloud":
                if (!Cloud.IsSignedIn) return LoginRequired();
                // The general file listing also contains the backups; drop them there so each backup is listed once.
                var backups = await Cloud.ListBackupsAsync();
                var backupIds = backups.Select(b => b.Id).ToHashSet(StringComparer.Ordinal);
                // Only layer files remain once backups are removed; each is tagged transferencia
                // if it is a transfer package and archivo otherwise.
                var files = (await Cloud.ListFilesAsync()).Where(f => !backupIds.Contains(f.Id) && f.IsLayerFile).ToArray();
                var projects = await Cloud.ListProjectsAsync();
                // Backups report SourceProjectId when it is set and ProjectId otherwise.
                return new
                {
                    status = "success",
                    data = new
                    {
                        projects = projects.Select(p => new { id = p.Id, name = p.Name }),
                        backups = backups.Select(b => new { id = b.Id, name = b.Name, size = b.Size, projectId = b.SourceProjectId ?? b.ProjectId, projectName = b.ProjectName, source = "respaldo" }),
                        files = files.Select(f => new { id = f.Id, name = f.Name, size = f.Size, projectId = f.ProjectId, projectName = f.ProjectName, source = f.IsTransferPackage ? "transferencia" : "archivo" })
                    }
                };
            case "zallanor_preview":
                {
                    var preview = await CreatePreviewAsync(args);
                    return new { status = "success", data = preview };
                }
            case "zallanor_preview_details":
                // With a preview_id, the cached preview is described again or an expired marker
                // comes back. Without one, a new preview is built from project_id, path or id.
                object details = args.TryGetProperty("preview_id", out _) ? await PreviewForSelectionAsync(args) : await CreatePreviewAsync(args);
                // Anything other than PreviewData, which here means the expired marker, gives
                // PREVIEW_EXPIRED. The cache lookup supplies the full rows with file paths, which
                // the plain preview leaves out.
                if (details is not PreviewData data || !_previews.TryGetValue(data.preview_id, out var cached))
                    return new { status = "error", code = "PREVIEW_EXPIRED", message = "Consulta una vista previa nueva." };
                return new
                {
                    status = "success",
                    data = new
                    {
                        preview_id = data.preview_id,
                        layers = cached.Sources.Select((layer, i) => new
                        {
                            id = "capa_" + (i + 1), name = layer.Name, path = layer.Path, kind = layer.Kind,
                            project = layer.ProjectName, source_key = layer.SourceKey, geometry = layer.Geometry,
                        }),
                        import_toolbox = Path.Combine(InstallDirectory, "GeoJsonImport.pyt"),
                        total = cached.Sources.Count
                    }
                };
            case "zallanor_import":
                {
                    // Without a non-empty layers array nothing is imported; the reply carries a
                    // preview so the caller can pick layer ids.
                    if (!args.TryGetProperty("layers", out var selectedProperty) || selectedProperty.ValueKind != JsonValueKind.Array || selectedProperty.GetArrayLength() == 0)
                    {
                        var selectionPreview = await PreviewForSelectionAsync(args);
                        return new
                        {
                            status = "error",
                            code = "SELECTION_REQUIRED",
                            message = "Elige las capas de la vista previa. No se cargó ninguna capa.",
                            data = selectionPreview
                        };
                    }
                    var selected = selectedProperty.EnumerateArray().Select(v => v.GetString() ?? "").ToArray();
                    var previewId = args.TryGetProperty("preview_id", out var previewProperty) ? previewProperty.GetString() : null;
                    // With no preview id, a new preview is built from the same params, so ids like
                    // capa_2 refer to that fresh listing.
                    if (string.IsNullOrWhiteSpace(previewId))
                    {
                        var fresh = await CreatePreviewAsync(args);
                        previewId = fresh.preview_id;
                    }
                    // The 30-minute age is checked again because an old entry stays in the cache
                    // until the next CreatePreviewAsync prunes it.
                    if (!_previews.TryGetValue(previewId, out var cachedPreview) || DateTimeOffset.UtcNow - cachedPreview.Created > TimeSpan.FromMinutes(30))
                        return new { status = "error", code = "PREVIEW_EXPIRED", message = "Consulta una vista previa nueva antes de cargar capas." };
                    var chosen = ResolveSelectedLayers(cachedPreview.Sources, selected);
                    // A missing on_duplicate means skip. Any other value except copy, JSON null
                    // included, throws and is answered as REQUEST_FAILED.
                    var rawDuplicate = args.TryGetProperty("on_duplicate", out var duplicateProperty) ? duplicateProperty.GetString() : "skip";
                    if (rawDuplicate != "skip" && rawDuplicate != "copy")
                        throw new ArgumentException("on_duplicate debe ser skip o copy.");
                    var duplicateBehavior = rawDuplicate == "copy" ? DuplicateImportBehavior.Copy : DuplicateImportBehavior.Skip;
                    var (destination, results, cancelled) = await ImportBatchAsync(chosen, duplicateBehavior);
                    // Counts come from each result's status. For example, 5 results with 1 error
                    // and 2 skipped give imported 2 and status partial; 5 errors give error; no
                    // errors give success.
                    var failures = results.Count(r => r.GetProperty("status").GetString() == "error");
                    var skipped = results.Count(r => r.GetProperty("status").GetString() == "skipped");
                    return new
                    {
                        status = failures == 0 ? "success" : failures == results.Count ? "error" : "partial",
                        data = results,
                        destination,
                        counts = new { imported = results.Count - failures - skipped, skipped, failed = failures, total = results.Count },
                        failed = failures
                    };
                }
            case "zallanor_download":
                // Replies with a local path: the explicit path, or a cloud backup or transfer
                // after it has been downloaded.
                return new { status = "success", data = new { path = await ResolvePathAsync(args) } };
            default:
                throw new InvalidOperationException("Orden no disponible: " + command);
        }
    }

    /// <summary>
    /// Reply for cloud listings requested without a session.
    /// </summary>
    private static object LoginRequired() => new
    {
        status = "error",
        code = "LOGIN_REQUIRED",
        message = "Inicia sesión en el panel ZallaNor de ArcGIS Pro para acceder a tus proyectos y transferencias."
    };

    private async Task<object> PreviewForSelectionAsync(JsonElement args)
    {
        // A fresh cached preview is described again; an unknown or expired preview id asks for a new one.
        if (args.TryGetProperty("preview_id", out var idProperty) && idProperty.GetString() is { } id
            && _previews.TryGetValue(id, out var preview) && DateTimeOffset.UtcNow - preview.Created <= TimeSpan.FromMinutes(30))
            return DescribePreview(id, preview.Sources);
        // A preview id that is unknown, expired or null gets the expired marker instead of a new
        // preview.
        if (args.TryGetProperty("preview_id", out _))
            return new { expired = true, message = "Solicita una vista previa nueva." };
        return await CreatePreviewAsync(args);
    }

    /// Lists the layers of a cloud project after making sure the user is signed in.
    public async Task<IReadOnlyList<LayerSource>> PreviewProjectAsync(string id)
    {
        await EnsureSignedInAsync();
        return await Cloud.PreviewProjectLayersAsync(id, DownloadsDirectory);
    }

    private async Task<PreviewData> CreatePreviewAsync(JsonElement args)
    {
        IReadOnlyList<LayerSource> sources;
        // A non-blank project_id takes precedence over path and id; otherwise the package returned
        // by ResolvePathAsync is extracted into the downloads folder.
        if (args.TryGetProperty("project_id", out var projectProperty) && !string.IsNullOrWhiteSpace(projectProperty.GetString()))
        {
            // This throws a plain InvalidOperationException, so the client sees REQUEST_FAILED
            // rather than LOGIN_REQUIRED.
            if (!Cloud.IsSignedIn) throw new InvalidOperationException("Inicia sesión para consultar las capas de tu proyecto.");
            sources = await Cloud.PreviewProjectLayersAsync(projectProperty.GetString()!, DownloadsDirectory);
        }
        else
        {
            sources = await ZallaNorPackage.ExtractAsync(await ResolvePathAsync(args), DownloadsDirectory);
        }
        // Expired entries are dropped before the size check. The oldest entry is evicted only when
        // 50 fresh ones remain, so after adding, the cache holds at most 50.
        foreach (var old in _previews.Where(p => DateTimeOffset.UtcNow - p.Value.Created > TimeSpan.FromMinutes(30)).Select(p => p.Key).ToArray())
            _previews.Remove(old);
        if (_previews.Count >= 50) _previews.Remove(_previews.MinBy(p => p.Value.Created).Key);
        // Every call gets a new id, even for the same source, so two previews of one project are
        // cached separately.
        var id = Guid.NewGuid().ToString("N");
        _previews[id] = (DateTimeOffset.UtcNow, sources);
        return DescribePreview(id, sources);
    }

    /// <summary>
    /// Layer ids are 1-based positions in sources, e.g. the third row is capa_3, which is what
    /// ResolveSelectedLayers accepts. Project names are de-duplicated and nulls are skipped.
    /// </summary>
    private static PreviewData DescribePreview(string id, IReadOnlyList<LayerSource> sources) => new(
        id,
        sources.Select((layer, i) => new { id = "capa_" + (i + 1), name = layer.Name, kind = layer.Kind, project = layer.ProjectName, source_key = layer.SourceKey, geometry = layer.Geometry }).ToArray(),
        sources.Select(layer => layer.ProjectName).Where(n => n is not null).Distinct().ToArray(),
        sources.Count);

    /// Resolves user-visible preview names to exact preview rows. Duplicate display names are rejected
    /// rather than silently importing the wrong table; preview IDs remain the stable disambiguator.
    internal static IReadOnlyList<LayerSource> ResolveSelectedLayers(IReadOnlyList<LayerSource> sources, IReadOnlyList<string> selection)
    {
        var chosen = new List<LayerSource>();
        // Repeated keys are handled only once.
        foreach (var key in selection.Distinct(StringComparer.Ordinal))
        {
            LayerSource? match = null;
            // capa_N picks row N-1 only when 1 ≤ N ≤ Count. For example, with 5 rows capa_3 gives
            // index 2, while capa_0 or capa_9 falls through to name matching and fails unless a
            // layer has that exact name.
            if (key.StartsWith("capa_", StringComparison.Ordinal) && int.TryParse(key.AsSpan(5), out var position) && position > 0 && position <= sources.Count)
                match = sources[position - 1];
            else
            {
                var named = sources.Where(l => l.Name == key).ToArray();
                // A name counts only when exactly one row has it; zero or several matches lead to
                // the throw below.
                if (named.Length == 1) match = named[0];
            }
            if (match is null)
                throw new InvalidOperationException("La capa no existe o su nombre es ambiguo: " + key + ". Usa el identificador de la vista previa.");
            // A row reached both by id and by name is added once, in first-seen order.
            if (!chosen.Contains(match)) chosen.Add(match);
        }
        return chosen;
    }

    public async Task<string> ResolvePathAsync(JsonElement args)
    {
        if (args.TryGetProperty("path", out var path) && !string.IsNullOrWhiteSpace(path.GetString()))
            return Path.GetFullPath(path.GetString()!);
        if (!Cloud.IsSignedIn) throw new InvalidOperationException("Inicia sesión en el panel ZallaNor de ArcGIS Pro.");
        var id = args.GetProperty("id").GetString();
        // The source defaults to transferencia. respaldo or backup selects the backup list, and
        // any other value searches the general file list.
        var source = args.TryGetProperty("source", out var sourceProperty) ? sourceProperty.GetString() : "transferencia";
        if (source == "respaldo" || source == "backup")
        {
            // SingleOrDefault also throws if two listed entries share the id.
            var backup = (await Cloud.ListBackupsAsync()).SingleOrDefault(b => b.Id == id)
                ?? throw new InvalidOperationException("No se encontró ese respaldo en tu cuenta.");
            return await Cloud.DownloadBackupAsync(backup, DownloadsDirectory);
        }
        var file = (await Cloud.ListFilesAsync()).SingleOrDefault(f => f.Id == id)
            ?? throw new InvalidOperationException("No se encontró esa transferencia en tu cuenta.");
        return await Cloud.DownloadFileAsync(file, DownloadsDirectory);
    }

    public async Task<IReadOnlyList<JsonElement>> ImportFileAsync(string path)
    {
        var sources = await ZallaNorPackage.ExtractAsync(path, DownloadsDirectory);
        return await ImportLayersAsync(sources);
    }

    public async Task<IReadOnlyList<JsonElement>> ImportLayersAsync(IReadOnlyList<LayerSource> sources, DuplicateImportBehavior onDuplicate = DuplicateImportBehavior.Skip)
    {
        return (await ImportBatchAsync(sources, onDuplicate)).Results;
    }

    public async Task<(ImportDestination Destination, IReadOnlyList<JsonElement> Results, bool Cancelled)>
        ImportBatchAsync(IReadOnlyList<LayerSource> sources, DuplicateImportBehavior onDuplicate = DuplicateImportBehavior.Skip,
            IProgress<ImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // An empty source list is refused before the importer runs.
        if (sources.Count == 0)
            throw new InvalidDataException("El archivo no contiene capas con geometrías ni archivos GIS reconocidos.");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Progress and cancellation are passed to the importer; the destination and results are
        // returned whether or not Cancelled is set.
        var outcome = await ArcGisImporter.ImportManyAsync(sources, onDuplicate, progress, cancellationToken);
        // Each result is serialized to a JsonElement so callers can read its status property, as
        // the zallanor_import branch does.
        var results = outcome.Results.Select(r => JsonSerializer.SerializeToElement(r)).ToList();
        Log($"Carga de {sources.Count} capas en «{outcome.Destination.MapName}»: " +
            $"{watch.Elapsed.TotalSeconds:0.0} s" + (outcome.Cancelled ? " (detenida)" : ""));
        SetStatus(outcome.Cancelled
            ? $"Carga detenida · {sources.Count} capas pedidas"
            : $"Importación terminada · {sources.Count} capas procesadas");
        return (outcome.Destination, results, outcome.Cancelled);
    }

    public string ConfigureClaude(string? preparedPython = null)
    {
        // The token file is written first because the connector entry points at it through
        // ARCGIS_MCP_TOKEN_FILE.
        PersistBridgeToken();
        var source = Path.Combine(InstallDirectory, "Mcp", "arcgis_mcp_server.py");
        if (!File.Exists(source))
            throw new FileNotFoundException("No se encuentra el conector incluido en el complemento.", source);
        var portable = Path.Combine(DataDirectory, "Mcp");
        // Copy the bundled connector scripts to a persistent folder, replacing only files whose content changed.
        Directory.CreateDirectory(portable);
        var script = Path.Combine(portable, "arcgis_mcp_server.py");
        // Only .py and .json files from the bundled folder are copied. A file is replaced only
        // when it is missing or its SHA-256 differs, through a temp copy and an overwriting move.
        foreach (var bundled in Directory.EnumerateFiles(Path.GetDirectoryName(source)!).Where(path => Path.GetExtension(path) is ".py" or ".json"))
        {
            var persistent = Path.Combine(portable, Path.GetFileName(bundled));
            if (!File.Exists(persistent) || !SHA256.HashData(File.ReadAllBytes(bundled)).SequenceEqual(SHA256.HashData(File.ReadAllBytes(persistent))))
            {
                var temp = persistent + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.Copy(bundled, temp); File.Move(temp, persistent, true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
        // Update the connector entry in every Claude configuration found on this computer.
        bool changed = false;
        // Every candidate config is processed, and changed ends up true if any one was rewritten.
        // An exception from one file stops the loop and reaches the caller.
        foreach (var configPath in ClaudeConfigPaths())
            changed |= WriteClaudeEntry(configPath, preparedPython, script);
        // Keeps only the ten newest config backups.
        PruneClaudeBackups(10);
        return changed
            ? "Conexión preparada automáticamente. Si actualizaste el complemento con Claude abierto, reinicia Claude una vez para ver las nuevas herramientas."
            : "Conexión lista. Tus herramientas personalizadas están disponibles automáticamente.";
    }

    /// Classic Windows Claude and the Microsoft Store build use different profile roots. Updating every
    /// candidate prevents manual uninstall/install cycles from creating hard-to-repair profile mismatches.
    internal static IReadOnlyList<string> ClaudeConfigPaths()
    {
        // The roaming-profile path is always included, even when the file or its folder does not
        // exist yet; WriteClaudeEntry creates the folder.
        var paths = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json")
        };
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        try
        {
            if (Directory.Exists(packages))
            {
                // A matching package is added only when its roaming folder exists.
                foreach (var package in Directory.EnumerateDirectories(packages, "Claude_*"))
                {
                    var roaming = Path.Combine(package, "LocalCache", "Roaming", "Claude");
                    if (Directory.Exists(roaming)) paths.Add(Path.Combine(roaming, "claude_desktop_config.json"));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return paths;
    }

    private bool WriteClaudeEntry(string configPath, string? preparedPython, string persistentScript)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        // Hash of the file as first read. It is compared again just before the move, so edits made
        // in between by another program are not overwritten.
        var original = File.Exists(configPath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(configPath))) : null;
        // A missing file or a JSON null root starts from an empty object; other servers and
        // settings already in the file are kept.
        JsonObject root = File.Exists(configPath)
            ? JsonNode.Parse(File.ReadAllText(configPath))?.AsObject() ?? new JsonObject()
            : new JsonObject();
        var servers = root["mcpServers"] as JsonObject;
        if (servers is null)
        {
            servers = new JsonObject();
            root["mcpServers"] = servers;
        }
        var current = servers["arcgis_pro_v2"] as JsonObject;
        // Python comes from the prepared path, else the entry's current command. A blank or
        // non-existent path is replaced by FindPython, which throws when it finds nothing.
        var python = preparedPython ?? current?["command"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(python) || !File.Exists(python)) python = FindPython();
        // The existing entry is cloned so it stays unchanged for the DeepEquals comparison below;
        // any extra keys it has are carried over.
        var entry = current is not null ? Net6Compat.DeepClone(current).AsObject() : null;
        if (entry is null)
        {
            entry = new JsonObject();
        }
        entry["command"] = python;
        entry["args"] = new JsonArray(persistentScript);
        var env = entry["env"] as JsonObject;
        if (env is null)
        {
            env = new JsonObject();
            entry["env"] = env;
        }
        env["ARCGIS_MCP_PORT"] = Port.ToString();
        env["ARCGIS_MCP_HOST"] = "127.0.0.1";
        // Never duplicate secrets into Claude's config (older connector builds wrote ARCGIS_MCP_TOKEN).
        env.Remove("ARCGIS_MCP_TOKEN");
        // The connector reads the token from this file, not from the config itself.
        env["ARCGIS_MCP_TOKEN_FILE"] = Path.Combine(DataDirectory, "bridge-token.txt");
        env["ARCGIS_MCP_RPC_DIR"] = RpcDirectory;
        // Mirrors the catalog choice stored in mcp-profile.txt.
        env["ARCGIS_MCP_PROFILE"] = FullMcpCatalog ? "full" : "compact";
        // Default timeouts are only set when missing, so user-tuned values are kept.
        if (env["ARCGIS_MCP_TIMEOUT"] is null) env["ARCGIS_MCP_TIMEOUT"] = "180";
        if (env["ARCGIS_MCP_LONG_TIMEOUT"] is null) env["ARCGIS_MCP_LONG_TIMEOUT"] = "900";
        // When the rebuilt entry equals the current one, nothing is written or backed up. A newly
        // created entry is always written.
        if (current is not null && Net6Compat.DeepEquals(current, entry)) return false;
        servers["arcgis_pro_v2"] = entry;
        // The temp file sits next to the config, so the final move stays within one folder.
        var temp = configPath + ".zallanor-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            var currentHash = File.Exists(configPath) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(configPath))) : null;
            // If the file changed since it was read, this attempt fails with an IOException;
            // automatic setup retries with backoff and reads the file again.
            if (currentHash != original)
                throw new IOException("La configuración de Claude cambió durante la conexión. Se volverá a leer sin sobrescribir los otros conectores.");
            if (File.Exists(configPath))
            {
                var stamp = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(configPath)));
                // A backup is taken once per distinct config content. The name combines a
                // millisecond timestamp with 8 GUID characters, so names do not collide.
                if (_lastClaudeBackupHash != stamp)
                {
                    File.Copy(configPath, Path.Combine(DataDirectory, "claude-config-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8] + ".json"));
                    _lastClaudeBackupHash = stamp;
                }
            }
            // The overwriting move replaces the config in one step; the finally removes the temp
            // file after any failure, ignoring errors.
            File.Move(temp, configPath, true);
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        return true;
    }

    private void PruneClaudeBackups(int keep)
    {
        try
        {
            // The newest files by last write time are kept; for example, with 12 backups and keep
            // 10, the two oldest are deleted. File errors end pruning without a message.
            foreach (var file in new DirectoryInfo(DataDirectory).GetFiles("claude-config-*.json").OrderByDescending(file => file.LastWriteTimeUtc).Skip(keep)) file.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void PersistBridgeToken()
    {
        var path = Path.Combine(DataDirectory, "bridge-token.txt");
        // Skips the write when the trimmed file content already equals the token, so repeated
        // calls leave the file alone.
        if (File.Exists(path) && File.ReadAllText(path).Trim() == Token) return;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, Token, new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns the first existing interpreter from two fixed candidates, the add-in's own
    /// environment under local app data first; if neither exists, the message points to the setup
    /// script.
    /// </summary>
    private static string FindPython() =>
        new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaNorArcGISPro", "python", "Scripts", "python.exe"),
            @"C:\ProgramData\WeldeLixTools\mcp_server\.venv\Scripts\python.exe"
        }.FirstOrDefault(File.Exists)
        ?? throw new FileNotFoundException("Instala las dependencias MCP con Preparar-MCP.ps1 incluido con este complemento.");

    /// <summary>
    /// Each line starts with an ISO 8601 round-trip timestamp that includes the offset.
    /// </summary>
    public void Log(string text)
    {
        // Logging must never crash the caller; losing one diagnostic line is harmless.
        try { File.AppendAllText(Path.Combine(DataDirectory, "complemento.log"), DateTimeOffset.Now.ToString("O") + " " + text + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Appends one line to the activity log for a command covered by Claude's permissions that ran:
    /// the time, the command, its status and what it changed. A refused or failed command is left
    /// out.
    /// </summary>
    private void RecordActivity(string command, JsonElement args, JsonElement reply)
    {
        if (command is not ("apply_symbology" or "add_vector_layer" or "add_raster_layer" or "zallanor_import" or "execute_code")) return;
        var status = reply.GetProperty("status").GetString();
        if (status == "error") return;
        var changed = command switch
        {
            "apply_symbology" => $"simbología {args.GetProperty("lyrx_path")} en la capa {args.GetProperty("layer")}",
            "zallanor_import" => $"{reply.GetProperty("counts").GetProperty("imported")} capas cargadas en el mapa {reply.GetProperty("destination").GetProperty("map_name")}",
            "execute_code" => "código ejecutado",
            _ => $"capa {reply.GetProperty("data").GetProperty("layer")} añadida al mapa {reply.GetProperty("data").GetProperty("map")}"
        };
        // Like Log, a lost line never fails the command.
        try { File.AppendAllText(ActivityLogPath, DateTimeOffset.Now.ToString("O") + " " + command + " " + status + ": " + changed + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Property names are lower-case with underscores because System.Text.Json serializes them as
    /// written, which gives the preview_id, layers, projects and total keys in replies.
    /// </summary>
    private sealed record PreviewData(string preview_id, object layers, string[] projects, int total);
}
