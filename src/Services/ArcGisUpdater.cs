/*
 * Keeps the add-in current. A check asks the cloud for the latest ArcGIS release; a newer one is
 * downloaded and verified by CloudClient, and ApplyOnExit copies its add-in file into the host's
 * add-in folder when the host closes, so the new version loads on the next start. Automatic checks
 * run from the runtime's watchdog at most every six hours.
 */
using System.IO.Compression;

namespace ZallaNor.ArcGISPro.Services;

internal sealed class ArcGisUpdater
{
    private readonly CloudClient _cloud;
    private readonly string _directory;
    private readonly Action<string> _log;
    private readonly string _addinFolder;
    private DateTimeOffset _nextCheck;
    private bool _checking;
    private string? _pending;

    public ArcGisUpdater(CloudClient cloud, string dataDirectory, string currentVersion, Action<string> log, string? addinFolder)
    {
        _cloud = cloud;
        _directory = Path.Combine(dataDirectory, "Actualizaciones");
        CurrentVersion = currentVersion;
        _log = log;
        _addinFolder = addinFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcGIS", "AddIns", "ArcGISPro");
    }

    public string CurrentVersion { get; }
    public string Status { get; private set; } = "";

    public async Task CheckAsync(bool userInitiated)
    {
        if (_checking) return;
        _checking = true;
        try
        {
            if (!_cloud.IsSignedIn)
            {
                if (userInitiated) Status = "Inicia sesión para buscar actualizaciones.";
                return;
            }
            var release = await _cloud.GetArcGisReleaseAsync();
            var version = release.GetProperty("version").GetString() ?? "";
            if (UpdatePackage.VersionOf(version) <= UpdatePackage.VersionOf(CurrentVersion))
            {
                Status = "Complemento al día (" + CurrentVersion + ").";
                return;
            }
            _pending = await _cloud.DownloadArcGisReleaseAsync(version, release.GetProperty("sizeBytes").GetInt64(),
                release.GetProperty("sha256").GetString() ?? "", _directory, CancellationToken.None);
            Status = "Versión " + version + " descargada: se instalará al cerrar ArcGIS Pro.";
            _log("Actualización " + version + " lista en " + _pending);
        }
        catch (Exception e)
        {
            Status = "No se pudo buscar actualizaciones: " + e.Message;
            _log("Actualización: " + e.Message);
        }
        finally { _checking = false; }
    }

    public void TryCheck(DateTimeOffset now)
    {
        if (now < _nextCheck) return;
        _nextCheck = now.AddHours(6);
        _ = CheckAsync(userInitiated: false);
    }

    /// <summary>Copies the downloaded add-in file over the installed one; failures are only logged.</summary>
    public void ApplyOnExit()
    {
        if (_pending is null || !File.Exists(_pending)) return;
        try
        {
            using var archive = ZipFile.OpenRead(_pending);
            Directory.CreateDirectory(_addinFolder);
            foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".esriAddinX", StringComparison.OrdinalIgnoreCase)))
                entry.ExtractToFile(Path.Combine(_addinFolder, entry.Name), overwrite: true);
            _pending = null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _log("Instalar actualización: " + e.Message);
        }
    }
}

/// <summary>Checks on release metadata and the folder a release is written to.</summary>
internal static class UpdatePackage
{
    /// <summary>A version of two to four numeric parts, such as 1.4.2; anything else is refused.</summary>
    public static Version VersionOf(string text) =>
        text.Count(c => c == '.') is >= 1 and <= 3 && text.All(c => c is >= '0' and <= '9' or '.') && Version.TryParse(text, out var version)
            ? version
            : throw new InvalidDataException("Versión de actualización inválida: " + text);

    /// <summary>Refuses a folder that is, or lies under, a symbolic link or junction.</summary>
    public static void NoLinks(string directory)
    {
        for (var info = new DirectoryInfo(directory); info is not null; info = info.Parent)
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("La carpeta de actualizaciones no puede ser un enlace: " + info.FullName);
    }
}
