/*
 * Copies a QGIS plugin folder into each profile under the user's QGIS3+ folders and turns it on in
 * each profile's QGIS<major>.ini. Run checks the source metadata, then lists and hashes the source files
 * once. Next it walks the roots yielded by Roots, and for each profile that is not a link it calls
 * InstallInto and then Enable. InstallInto copies into a temporary sibling folder and checks the
 * hash before swapping folders through Retry. If the swap fails, it moves the previous copy back.
 * Enable edits each ini through EnableInIni and WriteAtomic. Per-profile IO, access and refusal
 * errors become text in Result.Problems instead of stopping the run.
 */
#nullable enable annotations

#pragma warning disable CA1031
using System.Security.Cryptography;
using System.Text;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>
/// Deja el complemento de QGIS (la carpeta <c>zallanor</c>) en cada perfil
/// de cada instalación de QGIS que haya en la máquina.
/// </summary>
/// <remarks>
/// <para>
/// Un complemento ya instalado no se reemplaza si es más reciente, ni si es
/// de la misma versión y tiene el mismo contenido.
/// </para>
/// <para>
/// A diferencia del complemento de ArcGIS Pro, el de QGIS no aparece solo
/// en la lista de complementos instalados: hay que escribir su nombre en el
/// .ini del perfil.
/// </para>
/// <para>
/// Mientras QGIS tenga el complemento en uso puede que no se deje
/// reemplazar: <see cref="Retry" /> reintenta tras una espera corta.
/// </para>
/// </remarks>
public static class QgisPluginInstaller
{
    /// <summary>
    /// La carpeta del complemento: es por la que QGIS lo reconoce.
    /// </summary>
    public const string PluginFolder = "zallanor";

    /// <summary>
    /// El resultado de una instalación.
    /// </summary>
    /// <param name="Installed">
    /// Cantidad de perfiles en los que se instaló por primera vez.
    /// </param>
    /// <param name="Updated">
    /// Cantidad de perfiles en los que se reemplazó una copia anterior o distinta.
    /// </param>
    /// <param name="Current">
    /// Cantidad de perfiles que ya estaban actualizados.
    /// </param>
    /// <param name="Enabled">
    /// Cantidad de perfiles en los que se habilitó el complemento en el .ini de QGIS.
    /// </param>
    /// <param name="Problems">
    /// Notas sobre lo que no se pudo hacer.
    /// </param>
    public sealed record Result(
        int Installed,
        int Updated,
        int Current,
        int Enabled,
        IReadOnlyList<string> Problems);

    /// <summary>
    /// Path is the user folder QGIS&lt;n&gt;, and Major is n. CreateProfile says whether a missing
    /// profiles folder may be created with a default profile.
    /// </summary>
    private sealed record Root(string Path, int Major, bool CreateProfile);

    /// <summary>
    /// Skipped marks a profile whose copy has a newer version. Run neither counts it nor enables
    /// it.
    /// </summary>
    private enum Outcome
    {
        Installed,
        Updated,
        Current,
        Skipped,
    }

    /// <summary>
    /// El archivo donde se guarda la opción de no instalar el complemento en
    /// las instalaciones de QGIS.
    /// </summary>
    public static string OptOutPath(string localAppData) =>
        Path.Combine(localAppData, "ZallaNorArcGISPro", "no-instalar-en-qgis.txt");

    /// <summary>
    /// Deja el complemento de QGIS en cada perfil de las instalaciones de QGIS.
    /// </summary>
    /// <param name="source">Carpeta del complemento de QGIS.</param>
    /// <param name="qgisRoot">Carpeta de QGIS del usuario, la que contiene QGIS3, QGIS4, ...</param>
    /// <param name="installedMajors">Las versiones principales que aparecen en Program Files.</param>
    public static Result Run(string source, string qgisRoot, IEnumerable<int> installedMajors)
    {
        List<string> problems = new();
        int installed = 0, updated = 0, current = 0, enabled = 0;

        // The source must have a parsable version and a name of exactly "ZallaNor"
        // (case-sensitive). Otherwise Run throws before any profile is touched.
        Version? version = ReadVersion(Path.Combine(source, "metadata.txt"), out string? name);
        if (version is null || name != "ZallaNor")
            throw new InvalidOperationException(
                "El complemento de QGIS del paquete no tiene un metadata.txt válido.");

        // The file list and hash are computed once and reused for every profile. They serve both
        // to recognise an identical installed copy and to verify each fresh copy.
        IReadOnlyList<string> files = PluginFiles(source);
        string contentHash = ContentHash(source, files);

        foreach (Root root in Roots(qgisRoot, installedMajors))
        {
            string profiles = Path.Combine(root.Path, "profiles");
            if (!Directory.Exists(profiles))
            {
                // Only a major version found in Program Files gets a default profile created. A
                // user folder for an uninstalled version with no profiles is left alone.
                if (!root.CreateProfile)
                    continue; // No se ha usado esa versión

                Directory.CreateDirectory(Path.Combine(profiles, "default"));
            }

            // A profiles folder that is a link, or whose attributes cannot be read, is reported
            // and skipped whole.
            if (IsLink(profiles))
            {
                problems.Add(profiles + ": es un enlace; no se toca.");
                continue;
            }

            foreach (string profile in Directory.GetDirectories(profiles))
            {
                try
                {
                    // Linked profiles are skipped silently, with no count and no problem note.
                    if (IsLink(profile))
                        continue;

                    Outcome outcome = InstallInto(source, files, version, contentHash, profile);
                    if (outcome == Outcome.Installed) installed++;
                    else if (outcome == Outcome.Updated) updated++;
                    else if (outcome == Outcome.Current) current++;
                    else continue;
                    // A Current profile also goes through Enable, so a missing ini entry is
                    // restored even when the files are untouched. Skipped has already left through
                    // continue.
                    if (Enable(profile, root.Major)) enabled++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    problems.Add(Path.GetFileName(profile) + ": " + ex.Message);
                }
            }
        }

        return new Result(installed, updated, current, enabled, problems);
    }

    private static IEnumerable<Root> Roots(string qgisRoot, IEnumerable<int> installedMajors)
    {
        // Majors below 3 are dropped. The set decides CreateProfile for existing user folders and
        // which missing folders get created.
        HashSet<int> majors = installedMajors.Where(major => major >= 3).ToHashSet();
        HashSet<int> seen = new();

        // Carpetas del usuario: QGIS3, QGIS4, ...; las de versiones anteriores
        // a la 3 se dejan quietas.
        if (Directory.Exists(qgisRoot) && !IsLink(qgisRoot))
            foreach (string path in Directory.GetDirectories(qgisRoot, "QGIS*"))
            {
                string leaf = Path.GetFileName(path);
                // The text after "QGIS" must parse as a number of at least 3, and the name may be
                // at most seven characters long. For example, QGIS3 gives 3, QGIS2 is skipped,
                // QGIS-old fails the parse and QGIS1000 is too long.
                if (!int.TryParse(leaf[4..], out int major) || major < 3 || leaf.Length > 7 || IsLink(path))
                    continue;

                // Recording the major keeps the second loop from yielding a second root for a
                // version that already has a user folder.
                seen.Add(major);
                yield return new Root(path, major, CreateProfile: majors.Contains(major));
            }

        // Los de la máquina que no tienen carpeta de usuario, porque nunca se
        // abrió esa versión: Se crea una para que el complemento aparezca.
        foreach (int major in majors.Where(major => !seen.Contains(major)).OrderBy(major => major))
            yield return new Root(Path.Combine(qgisRoot, "QGIS" + major), major, CreateProfile: true);
    }

    // Instalación del paquete.

    /// <summary>
    /// Instala los archivos del complemento en el <paramref name="profile" /> del usuario.
    /// Copia primero a una carpeta aparte y recién al terminar la mueve a donde esté puesta.
    /// </summary>
    private static Outcome InstallInto(
        string source, IReadOnlyList<string> files, Version version, string hash, string profile)
    {
        // Both python and python/plugins are checked for links before anything is created or moved
        // under them.
        string python = Path.Combine(profile, "python");
        string plugins = Path.Combine(python, "plugins");

        foreach (string dir in new[] { python, plugins })
            if (Directory.Exists(dir) && IsLink(dir))
                throw new InvalidOperationException(
                    "la carpeta de complementos es un enlace; no se toca.");

        string target = Path.Combine(plugins, PluginFolder);
        bool exists = Directory.Exists(target);

        if (exists)
        {
            if (IsLink(target))
                throw new InvalidOperationException(
                    "la carpeta zallanor es un enlace; no se toca.");

            // A missing or oversized metadata.txt leaves name null, so any zallanor folder without
            // ZallaNor metadata is refused rather than replaced.
            Version? installed = ReadVersion(Path.Combine(target, "metadata.txt"), out string? name);
            if (name != "ZallaNor")
                throw new InvalidOperationException(
                    "ya hay una carpeta zallanor que no es de ZallaNor; no se toca.");

            // Version's operators handle null: a readable name with no version makes this false,
            // and the copy gets replaced as Updated. For example, with installed 1.3.0 and source
            // 1.2.0 the profile is Skipped. With 1.2.0 on both sides and the same hash it is
            // Current. With the same version but a different hash it is replaced.
            if (installed > version)
                return Outcome.Skipped;

            if (installed == version
                && ContentHash(target, PluginFiles(target)) == hash)
                return Outcome.Current;
        }

        // Both temporary folders live inside plugins, so the moves stay on one volume. A new GUID
        // in each name keeps them from clashing with zallanor or with leftovers of an earlier run.
        Directory.CreateDirectory(plugins);
        string fresh = Path.Combine(plugins, ".zallanor-nuevo-" + Guid.NewGuid().ToString("N"));
        string old = Path.Combine(plugins, ".zallanor-viejo-" + Guid.NewGuid().ToString("N"));

        try
        {
            // Only the listed relative files are copied, so __pycache__ folders, .pyc files and
            // links in the source are not carried over.
            foreach (string path in files)
            {
                string destination = Path.Combine(fresh, path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(Path.Combine(source, path), destination);
            }

            // The copy is verified before the live folder is touched, so a bad copy leaves the
            // existing plugin in place.
            if (ContentHash(fresh, PluginFiles(fresh)) != hash)
                throw new IOException("la copia no coincide con el original.");

            // Si QGIS sigue abierto puede tener archivos del complemento en uso:
            // se reintenta.
            if (exists)
                Retry(() => Directory.Move(target, old));

            try
            {
                // The filter on the catch only applies when an earlier copy was moved aside; it is
                // put back and the original error rethrown. On a first install the error passes
                // straight through.
                Retry(() => Directory.Move(fresh, target));
            }
            catch when (exists)
            {
                // Se devuelve la anterior a su lugar.
                Retry(() => Directory.Move(old, target));
                throw;
            }
        }
        finally
        {
            // After success, old holds the replaced copy and fresh no longer exists. After a
            // failure, fresh holds the partial copy. Both are removed, and delete errors are
            // ignored; old stays when it could not be put back, as the profile's only copy.
            TryDelete(fresh);
            if (Directory.Exists(target))
                TryDelete(old);
        }

        return exists ? Outcome.Updated : Outcome.Installed;
    }

    // Dejar el complemento habilitado en los QGIS<versión>.ini del perfil.
    // Si no hay ninguno todavía, se escribe uno con la sección
    // [PythonPlugins] y el complemento.

    /// <summary>
    /// Habilita el complemento de QGIS en la sección de complementos de las configuraciones de QGIS.<br />
    /// Devuelve <c>true</c> si se creó o cambió un archivo y <c>false</c> si no hizo falta cambiar nada.
    /// </summary>
    public static bool Enable(string profile, int major)
    {
        // The settings folder is QGIS inside the profile. A linked settings folder makes Enable
        // report no change.
        string settings = Path.Combine(profile, "QGIS");
        if (Directory.Exists(settings) && IsLink(settings))
            return false;

        // Every QGIS<major>.ini that is not a link is edited, not only the one for this major
        // version; other QGIS*.ini files, such as QGISCUSTOMIZATION3.ini, are not settings.
        string[] inis = Directory.Exists(settings)
            ? Directory.GetFiles(settings, "QGIS*.ini").Where(path => !IsLink(path)
                && int.TryParse(Path.GetFileNameWithoutExtension(path)[4..], out _)).ToArray()
            : Array.Empty<string>();

        // With no ini, a new one is named after the major version, for example QGIS3.ini for 3.
        // Since the file does not exist yet, its text starts empty and EnableInIni builds the
        // section.
        if (inis.Length == 0)
        {
            Directory.CreateDirectory(settings);
            inis = new[] { Path.Combine(settings, "QGIS" + major + ".ini") };
        }

        bool changed = false;
        foreach (string path in inis)
        {
            // The result is written back as UTF-8 without a byte order mark, through a temporary
            // file.
            string text = File.Exists(path) ? File.ReadAllText(path, new UTF8Encoding(false)) : "";
            string? updated = EnableInIni(text);
            if (updated is null)
                continue;
            WriteAtomic(path, updated);
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Habilita el complemento en el .ini de QGIS: agrega <c>zallanor=true</c>
    /// a la lista de complementos que ya tenía o crea la sección si no hay ninguna.
    /// Devuelve <c>null</c> si no hizo falta cambiar nada.
    /// </summary>
    public static string? EnableInIni(string text)
    {
        // Output keeps the file's line ending: CRLF if any CRLF is present, LF otherwise.
        string eol = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Splitting on LF and trimming CR handles both endings. Dropping the empty piece after a
        // final newline keeps the rejoin from adding a blank line, so "a\n" becomes ["a"] and
        // comes back as "a\n".
        List<string> lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        if (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);

        // Only the first header counts. It may have surrounding spaces but is matched
        // case-sensitively.
        int header = lines.FindIndex(line => line.Trim() == "[PythonPlugins]");
        if (header >= 0)
        {
            // The section ends at the next line that starts with "[" (after leading spaces) or at
            // the end of the file.
            for (int i = header + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal); i++)
            {
                int equal = lines[i].IndexOf('=');
                // The key is the text before the first '=', trimmed. A line starting with '=' has
                // no key and is ignored.
                if (equal > 0 && lines[i][..equal].Trim() == PluginFolder)
                    return null; // Ya está, aunque no esté marcado como activo
            }

            // The entry is placed directly under the header, ahead of the existing entries.
            lines.Insert(header + 1, "zallanor=true");
        }
        else
        {
            // A blank line separates the new section from content above it. For example, empty
            // text splits to one empty piece, which is dropped, and the result is
            // "[PythonPlugins]\nzallanor=true\n".
            if (lines.Count > 0 && lines[^1].Trim().Length > 0)
                lines.Add("");
            lines.Add("[PythonPlugins]");
            lines.Add("zallanor=true");
        }

        return string.Join(eol, lines) + eol;
    }

    /// <summary>
    /// Versiones principales de QGIS con una instalación en el sistema,
    /// a partir de las carpetas QGIS 3.34.15 / QGIS 4.0.1 / ... de Program Files.
    /// </summary>
    public static IReadOnlyList<int> InstalledMajors(IEnumerable<string> programFilesFolders)
    {
        // A SortedSet returns the majors ascending and without duplicates when several folders
        // share one major version.
        SortedSet<int> majors = new();

        foreach (string root in programFilesFolders.Where(Directory.Exists))
            foreach (string folder in Directory.GetDirectories(root, "QGIS *"))
            {
                string leaf = Path.GetFileName(folder);
                // The major is the text between "QGIS " and the first dot, so "QGIS 3.34.15" gives
                // 3. A name without a dot after the space, or with a non-number before it, is
                // skipped.
                int dot = leaf.IndexOf('.', 5);
                if (dot < 0 || !int.TryParse(leaf[5..dot], out int major) || major < 3)
                    continue;

                string bin = Path.Combine(folder, "bin");
                // A folder counts only if its bin folder holds a qgis*-bin.exe.
                if (Directory.Exists(bin) && Directory.GetFiles(bin, "qgis*-bin.exe").Length > 0)
                    majors.Add(major);
            }

        return majors.ToList();
    }

    // metadata.txt y versiones

    /// <summary>
    /// Las líneas <c>name=</c> y <c>version=</c> de un metadata.txt de QGIS.
    /// Las versiones de complementos de QGIS son de la forma 3.4.2 o MAYOR.MENOR.ARREGLO.
    /// </summary>
    public static Version? ReadVersion(string metadata, out string? name)
    {
        name = null;
        // A missing file or one larger than 64 KiB yields null for both the version and the name.
        if (!File.Exists(metadata) || new FileInfo(metadata).Length > 64 * 1024)
            return null;

        Version? version = null;
        foreach (string raw in File.ReadAllLines(metadata, Encoding.UTF8))
        {
            string line = raw.Trim();
            if (line.StartsWith("name=", StringComparison.Ordinal))
                name = line[5..].Trim();
            else if (line.StartsWith("version=", StringComparison.Ordinal)
                     && Version.TryParse(line[8..].Trim(), out Version? parsed))
                version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        }
        return version;
    }

    /// <summary>
    /// Todos los archivos de una carpeta, relativos y en orden.
    /// No se adentra en carpetas vínculadas ni incluye los archivos de Python
    /// compilados obtenidos luego de haberse usado (son archivos de caché).
    /// </summary>
    public static IReadOnlyList<string> PluginFiles(string folder)
    {
        // An explicit stack walks the tree without recursion.
        List<string> files = new();
        Stack<string> pending = new();
        pending.Push(folder);

        while (pending.Count > 0)
        {
            string current = pending.Pop();
            // Links and __pycache__ folders are not entered, so their files never reach the list,
            // the copy or the hash.
            foreach (string directory in Directory.GetDirectories(current))
                if (!IsLink(directory) && Path.GetFileName(directory) != "__pycache__")
                    pending.Push(directory);
            foreach (string file in Directory.GetFiles(current))
                if (!IsLink(file) && !file.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase))
                    files.Add(Relative(folder, file));
        }

        // Ordinal sorting makes the list, and with it the hash, independent of the order in which
        // the file system returns entries.
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// Una huella del contenido de todos los archivos relativos de la carpeta dada.<br />
    /// Es el HASH del complemento entero, no de cada uno de sus archivos.
    /// </summary>
    private static string ContentHash(string folder, IReadOnlyList<string> files)
    {
        using SHA256 hash = SHA256.Create();
        foreach (string file in files)
        {
            // Each file adds its path with forward slashes, its byte length and its bytes. The
            // length keeps file boundaries unambiguous: files "ab" and "c" hash differently from
            // "a" and "bc". The slashes keep the path part the same whichever separator a path
            // used.
            byte[] name = Encoding.UTF8.GetBytes(file.Replace('\\', '/') + "\n");
            hash.TransformBlock(name, 0, name.Length, null, 0);
            byte[] contents = File.ReadAllBytes(Path.Combine(folder, file));
            byte[] length = Encoding.UTF8.GetBytes(contents.Length + "\n");
            hash.TransformBlock(length, 0, length.Length, null, 0);
            hash.TransformBlock(contents, 0, contents.Length, null, 0);
        }
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The result is an uppercase hex string. Callers compare it with an exact string match.
        return Convert.ToHexString(hash.Hash!);
    }

    private static string Relative(string folder, string file)
    {
        // The root ends in exactly one separator, so a sibling such as ...\zallanor2 does not pass
        // as being inside ...\zallanor.
        string root = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(file);
        // The prefix test ignores case, and the remainder after the root becomes the relative
        // path.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("un archivo quedó fuera de la carpeta del complemento.");
        return full[root.Length..];
    }

    private static void WriteAtomic(string path, string text)
    {
        // The temporary file sits beside the target, so the replace or move stays in the same
        // folder.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            Retry(() =>
            {
                // An existing file is swapped in with File.Replace, and a new one is moved into
                // place. Either step is retried while the file is locked.
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else
                    File.Move(temporary, path);
            });
        }
        finally
        {
            // If the swap never happened, the temporary file is removed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    // Esperas y reintentos.

    /// <summary>
    /// Ejecuta la <paramref name="action" /> y la reintenta, con esperas
    /// crecientes, mientras falle por un error de archivo pasajero.
    /// </summary>
    public static void Retry(Action action, int attempts = 6, int waitMilliseconds = 50)
    {
        // attempts includes the first try, and each wait grows linearly. With the defaults there
        // are six tries and waits of 50, 100, 150, 200 and 250 ms. A non-transient error, or a
        // failure on the last try, fails the filter and propagates.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception ex) when (attempt < attempts && IsTransient(ex))
            {
                Thread.Sleep(waitMilliseconds * attempt);
            }
        }
    }

    /// <summary>
    /// Si el error puede deberse a un archivo en uso o bloqueado.
    /// </summary>
    public static bool IsTransient(Exception ex) =>
        ex is UnauthorizedAccessException
        || (ex is IOException && ex is not FileNotFoundException and not DirectoryNotFoundException);

    private static void TryDelete(string folder)
    {
        // Cleanup failures are swallowed, so a locked leftover never hides the result or the
        // original error.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Si la ruta es un enlace (junction/symlink), que no se toca.
    /// Si no se pueden leer sus atributos, también se toma como enlace.
    /// </summary>
    private static bool IsLink(string path)
    {
        try
        {
            // A path that does not exist throws and so counts as a link. Callers check
            // Directory.Exists first where the path may be missing.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
