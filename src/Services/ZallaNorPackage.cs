/*
 * Turns a field-survey export into a fresh import folder of loadable layer files, plus an
 * import-report.json. ExtractAsync routes the input by extension and content. Archives are
 * unpacked by ExtractArchive under entry, size, depth and path checks, and ProcessFiles then picks
 * the JSON, GeoJSON and native GIS files to use. A single JSON goes straight to ProcessJson, and
 * any other supported file is referenced where it is. JSON content flows through WriteDraws,
 * WritePoints and WriteInventoryPlots into WriteLayers, which checks coordinates, splits features
 * by geometry family, aligns their properties and writes one GeoJSON file per family. One Context
 * instance carries the limit counters, warnings, project name, source names and seen point ids
 * across every call of a run, so the limits apply to the whole package.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>Conjunto verificado de fuentes que se cargarán en un mapa específico.</summary>
public sealed record PreparedImportPackage(string Folder, IReadOnlyList<LayerSource> Layers,
    string? ProjectName, IReadOnlyList<string> Warnings);

/// <summary>
/// Extrae copias temporales y convierte exportaciones soportadas de ZallaNor antes de cargarlas.
/// Solo procesa archivos WGS84; nunca asigna una proyección a datos sin CRS verificable.
/// </summary>
public static class ZallaNorPackage
{
    /// <summary>
    /// Counted across the top archive and every nested archive through Context.EntryCount, not per
    /// archive.
    /// </summary>
    private const int MaxEntries = 10000;
    /// <summary>
    /// Counted per geometry part after GeometryCollection expansion, summed over every layer
    /// written in one import.
    /// </summary>
    private const int MaxFeatures = 500000;
    /// <summary>
    /// 256 MB per entry, enforced on the size the ZIP declares and again on the bytes actually
    /// read.
    /// </summary>
    private const long MaxEntryBytes = 268435456L;
    /// <summary>
    /// 1 GB of declared uncompressed size, summed over every entry of every archive in the run,
    /// including entries that are never written to disk.
    /// </summary>
    private const long MaxTotalBytes = 1073741824L;
    /// <summary>
    /// 128 MB cap, checked on the file length before the whole JSON file is read into memory as
    /// text.
    /// </summary>
    private const long MaxJsonBytes = 134217728L;
    /// <summary>
    /// The top archive is read at depth 0 and ExtractArchive throws once depth exceeds this value,
    /// so three levels of archives nested below the top are accepted.
    /// </summary>
    private const int MaxArchiveDepth = 3;

    /// <summary>
    /// Compact output for the generated GeoJSON layers; the report uses its own indented options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Only entries with these extensions, compared case-insensitively, are written to disk; other
    /// entries still use up entry and byte budget. Names such as ".aux.xml" and ".shp.xml" pass
    /// through their final ".xml".
    /// </summary>
    private static readonly HashSet<string> Extractable = new(StringComparer.OrdinalIgnoreCase)
    { ".json", ".geojson", ".dason", ".zip", ".shp", ".shx", ".dbf", ".prj", ".qpj", ".cpg", ".sbn", ".sbx",
      ".kml", ".kmz", ".gpkg", ".tif", ".tiff", ".geotiff", ".img", ".asc", ".bil", ".hdr", ".tfw", ".tifw", ".jgw", ".pgw", ".wld", ".xml" };
    /// <summary>
    /// Mutable state for a single import run, passed to every helper so the limits and duplicate
    /// checks span all files and nested archives.
    /// </summary>
    private sealed class Context
    {
        public Context(string folder, CancellationToken cancellationToken)
        {
            Folder = folder; CancellationToken = cancellationToken;
            Layers = new List<LayerSource>();
            Warnings = new List<string>();
            // Maps an extracted file path to the stem of the name it had inside the archive, so a
            // copy renamed to "x_2" is still shown as "x".
            SourceNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys of the form "id|lat|lon" for points already written; a later item with the same
            // id and coordinates is skipped, even when it comes from another array or file.
            PointIds = new HashSet<string>(StringComparer.Ordinal);
        }
        public string Folder { get; }
        public CancellationToken CancellationToken { get; }
        /// <summary>
        /// These counters are plain fields because ExtractArchive and WriteLayers update them in
        /// place with ++ and +=.
        /// </summary>
        public long ExpandedBytes;
        public int EntryCount;
        public int FeatureCount;
        /// <summary>
        /// Set by the first JSON that names a project, since ProcessJson assigns it with ??=; later
        /// documents do not replace it.
        /// </summary>
        public string? ProjectName;
        public List<LayerSource> Layers { get; }
        public List<string> Warnings { get; }
        public Dictionary<string, string> SourceNames { get; }
        public HashSet<string> PointIds { get; }

        /// <summary>
        /// Writes import-report.json into the import folder, overwriting any earlier one; error is
        /// null on success and holds the exception message on failure.
        /// </summary>
        public async Task Report(string? error)
        {
            // The anonymous type's member names become the report's JSON keys: project, warnings,
            // error and layers.
            var report = new { project = ProjectName, warnings = Warnings, error, layers = Layers };
            var path = Path.Combine(Folder, "import-report.json");
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Returns the final layer list. It validates the input, creates a unique folder, dispatches by
    /// format, requires at least one layer, removes duplicate layers and writes the report. On any
    /// exception the report records the message and the exception is rethrown; folders and files
    /// written up to that point stay on disk.
    /// </summary>
    public static async Task<IReadOnlyList<LayerSource>> ExtractAsync(
        string path, string outputDirectory, CancellationToken cancellationToken = default)
    {
        Net6Compat.ThrowIfBlank(path, nameof(path));
        Net6Compat.ThrowIfBlank(outputDirectory, nameof(outputDirectory));
        // Both paths are made absolute so the existence test, the ancestor check and the folder
        // creation all work on the same full path.
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) throw new FileNotFoundException("No se encontró el archivo para importar.", path);
        outputDirectory = Path.GetFullPath(outputDirectory);
        // Rejects the run before anything is created when the output directory or any existing
        // ancestor is a reparse point.
        CheckAncestors(outputDirectory);
        Directory.CreateDirectory(outputDirectory);
        // Every call gets its own folder, named with a GUID in "N" format, so runs never share
        // files and the later FileMode.CreateNew writes do not meet leftovers.
        var folder = Path.Combine(outputDirectory, "importacion_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var context = new Context(folder, cancellationToken);
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // A .dason file may be a ZIP or plain JSON; the first four bytes decide. A .dason
            // without the ZIP header falls through to the JSON branch.
            if (ext == ".zip" || (ext == ".dason" && IsZip(path)))
            {
                // Archive contents go into an "archivos" subfolder, keeping them apart from the
                // GeoJSON layers that WriteLayers writes at the top of the folder.
                var files = await ExtractArchive(path, Path.Combine(folder, "archivos"), context, 0);
                await ProcessFiles(files, context);
            }
            else if (ext is ".json" or ".geojson" or ".dason")
            {
                // A standalone JSON has no exported vectors to prefer, so both draws and trees are
                // read from it. ProcessJson returns false for a root that is not an object or has
                // none of the known keys.
                if (!await ProcessJson(path, context, includeDraws: true, includeTrees: true))
                    throw new InvalidDataException("El JSON no contiene un proyecto, una transferencia o capas GeoJSON reconocibles de ZallaNor.");
            }
            else
            {
                // Native GIS files are referenced at their original path, not copied; Kind returns
                // null for anything that cannot be loaded on its own.
                var kind = Kind(path);
                if (kind is null) throw new InvalidDataException("Formato no compatible. Selecciona un proyecto ZIP/JSON, GeoJSON, SHP, KML, KMZ, GeoPackage o raster georreferenciado.");
                context.Layers.Add(new LayerSource(path, Path.GetFileNameWithoutExtension(path), kind));
            }
            // Parsing can succeed and still yield nothing, for example when every point is out of
            // range; that case fails the whole import.
            if (context.Layers.Count == 0) throw new InvalidDataException("No se encontraron capas ni coordenadas GPS compatibles. No se importó ningún dato.");
            // The first layer with a given identity is kept and later ones are removed with a
            // warning. After RemoveAt, i-- makes the element that shifted into slot i get checked
            // next. With layers A, B and A2, where A2 has the same identity as A, the result is A,
            // B. Layers that are kept are rewritten with SourceKey set to their identity.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < context.Layers.Count; i++)
            {
                var layer = context.Layers[i];
                var identity = await LayerIdentity.CreateAsync(layer, cancellationToken);
                if (!identities.Add(identity))
                {
                    context.Warnings.Add("Capa idéntica omitida: " + layer.Name + ".");
                    context.Layers.RemoveAt(i--);
                }
                else context.Layers[i] = layer with { SourceKey = identity };
            }
            // Written after duplicate removal so the report lists exactly the layers that are
            // returned.
            await context.Report(null);
            return context.Layers.AsReadOnly();
        }
        catch (Exception ex) { await context.Report(ex.Message); throw; }
    }

    /// <summary>
    /// Returns true when the file starts with a ZIP local-file-header signature ("PK" 03 04) or an
    /// end-of-central-directory signature ("PK" 05 06), which begins an empty archive. Files
    /// shorter than four bytes return false.
    /// </summary>
    private static bool IsZip(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[4];
        return stream.Read(header) == 4 && header[0] == 0x50 && header[1] == 0x4B &&
            ((header[2] == 0x03 && header[3] == 0x04) || (header[2] == 0x05 && header[3] == 0x06));
    }

    /// <summary>
    /// Extracts one archive and returns the paths written, with files from nested archives appended
    /// after this archive's own entries. Each entry is checked for special type, path, declared
    /// size and running totals before anything is written. Byte and entry budgets are charged even
    /// for entries that are not extracted.
    /// </summary>
    private static async Task<List<string>> ExtractArchive(string archivePath, string destination, Context context, int depth)
    {
        if (depth > MaxArchiveDepth) throw new InvalidDataException("El ZIP contiene demasiados niveles de archivos anidados.");
        context.CancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(archivePath);
        // Early rejection based on this archive's entry count against the budget left; the
        // per-entry increment below is what actually updates the shared count.
        if (archive.Entries.Count > MaxEntries - context.EntryCount) throw new InvalidDataException("El paquete excede el límite de 10 000 archivos.");
        var files = new List<string>();
        var names = new Dictionary<string, List<(string Path, string Hash)>>(StringComparer.OrdinalIgnoreCase);
        // Computing every declared target first validates all entry names before any file is
        // written, so one unsafe name aborts the whole archive. It also lets renamed copies avoid
        // names that later entries will need.
        var reserved = archive.Entries.Select(e => SafeArchivePath(destination, e.FullName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Maps "declared stem|occurrence" to a renamed base, so every component of the same
        // duplicated shapefile (.shp, .dbf, .shx and the rest) ends up with the same new stem.
        var componentBases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            if (++context.EntryCount > MaxEntries) throw new InvalidDataException("El paquete excede el límite de 10 000 archivos.");
            // The upper 16 bits of ExternalAttributes hold the Unix mode on archives made on Unix.
            // Masking with 0xF000 isolates the file type, and FIFO, character device, block device
            // and symbolic link are rejected, as is the Windows reparse-point attribute.
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            if (mode is 0x1000 or 0x2000 or 0x6000 or 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("El ZIP contiene enlaces o archivos especiales, que no están permitidos.");
            var target = SafeArchivePath(destination, entry.FullName);
            // The declared length is checked before anything is read; negative lengths are
            // rejected as well.
            if (entry.Length > MaxEntryBytes || entry.Length < 0)
                throw new InvalidDataException("Un archivo del ZIP excede el límite de 256 MB: " + entry.FullName);
            // Written as a subtraction so the comparison cannot overflow; the running total grows
            // before the extension filter, so skipped entries and directories count too.
            if (entry.Length > MaxTotalBytes - context.ExpandedBytes)
                throw new InvalidDataException("El contenido descomprimido excede el límite de 1 GB.");
            context.ExpandedBytes += entry.Length;
            // Directory entries, which end with a slash or backslash, and unlisted extensions are
            // skipped only after their limits have been charged.
            if (!entry.FullName.EndsWith('/') && !entry.FullName.EndsWith('\\') && Extractable.Contains(Path.GetExtension(target)))
            {
                var declaredTarget = target;
                // Self-contained formats are renamed one file at a time. All other extensions are
                // parts of multi-file sets (shapefile parts, world files, aux files) and are
                // renamed as a group.
                var selfContained = Path.GetExtension(target).ToLowerInvariant() is
                    ".json" or ".gpkg" or ".geojson" or ".dason" or ".zip" or ".kml" or ".kmz";
                // A rename is needed when an earlier entry of this archive mapped to the same
                // target, for example "A\x.shp" and "a/x.shp", or when a file already exists at
                // that path.
                if (names.ContainsKey(declaredTarget) || File.Exists(target))
                {
                    var directory = Path.GetDirectoryName(target)!;
                    var stem = Path.GetFileNameWithoutExtension(target);
                    var ext = Path.GetExtension(target);
                    if (!selfContained)
                    {
                        (var declaredStem, ext) = ArchiveComponentPath(target);
                        stem = Path.GetFileName(declaredStem);
                        // The occurrence number counts earlier entries with this declared name
                        // plus one. The second x.shp and the second x.dbf both build the key
                        // ".../x|2" and therefore share one renamed base.
                        var previousCount = names.TryGetValue(declaredTarget, out var previous) ? previous.Count + 1 : 1;
                        var component = declaredStem + "|" + previousCount;
                        if (!componentBases.TryGetValue(component, out var componentBase))
                        {
                            // Counters start at 2. A candidate base is rejected while any declared
                            // entry of the archive has that base or another group has already
                            // taken it. For example, if the archive also contains x_2.shp, the
                            // duplicate set becomes x_3.
                            for (var counter = 2; ; counter++)
                            {
                                componentBase = Path.Combine(directory, stem + "_" + counter);
                                var baseUsed = reserved.Any(path => ArchiveComponentPath(path).Base
                                        .Equals(componentBase, StringComparison.OrdinalIgnoreCase))
                                    || componentBases.Values.Contains(componentBase, StringComparer.OrdinalIgnoreCase);
                                if (!baseUsed) break;
                            }
                            componentBases[component] = componentBase;
                        }
                        // The renamed path goes back through SafeArchivePath, so it gets the same
                        // validation and containment check as the declared names.
                        target = SafeArchivePath(destination, Path.GetRelativePath(destination, componentBase + ext));
                    }
                    else
                    {
                        // A self-contained duplicate takes the first name_N.ext that neither
                        // exists on disk nor is reserved by a declared entry.
                        for (var counter = 2; ; counter++)
                        {
                            target = SafeArchivePath(destination, Path.GetRelativePath(destination,
                                Path.Combine(directory, stem + "_" + counter + ext)));
                            if (!File.Exists(target) && !reserved.Contains(target)) break;
                        }
                    }
                }
                // The target's directory chain is checked for reparse points again right before
                // the directory is created and the file is written.
                CheckAncestors(Path.GetDirectoryName(target)!);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // SHA-256 over the bytes as they are written, used below to recognise identical
                // duplicate entries without reading them a second time.
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var source = entry.Open())
                await using (var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long copied = 0;
                    int count;
                    while ((count = await source.ReadAsync(buffer, context.CancellationToken)) > 0)
                    {
                        copied += count;
                        // Extraction stops as soon as the stream yields more bytes than declared,
                        // so a false declared size cannot get past the per-entry or total limits.
                        if (copied > entry.Length || copied > MaxEntryBytes)
                            throw new InvalidDataException("El tamaño real de un archivo no coincide con el ZIP: " + entry.FullName);
                        hash.AppendData(buffer, 0, count);
                        await file.WriteAsync(buffer.AsMemory(0, count), context.CancellationToken);
                    }
                    // A stream that ends early is rejected too, so the bytes written always equal
                    // the declared length that was charged to the budget.
                    if (copied != entry.Length) throw new InvalidDataException("Un archivo del ZIP está incompleto: " + entry.FullName);
                }
                var fingerprint = Convert.ToHexString(hash.GetHashAndReset());
                if (!names.TryGetValue(declaredTarget, out var previousEntries))
                    names[declaredTarget] = previousEntries = new List<(string, string)>();
                // A self-contained copy whose hash matches an earlier copy with the same declared
                // name is deleted with a warning. Copies with different content are kept under
                // their new name, also with a warning, and components of multi-file sets are
                // always kept.
                if (selfContained && previousEntries.Any(v => v.Hash == fingerprint))
                {
                    File.Delete(target);
                    context.Warnings.Add("Entrada idéntica omitida: " + entry.FullName + ".");
                    continue;
                }
                if (previousEntries.Count > 0)
                    context.Warnings.Add("Entradas distintas conservadas: " + entry.FullName +
                        " y " + Path.GetFileName(target) + ".");
                previousEntries.Add((target, fingerprint));
                // The key is the real path on disk and the value comes from the declared name, so
                // later display names ignore any _N suffix.
                context.SourceNames[target] = Path.GetFileNameWithoutExtension(declaredTarget);
                files.Add(target);
            }
        }
        // Nested archives are processed after all entries of this archive. ToList takes a snapshot
        // because AddRange grows files, and each nested archive gets its own "anidado_<guid>"
        // folder one depth level down.
        foreach (var nested in files.Where(f => Path.GetExtension(f).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
            (Path.GetExtension(f).Equals(".dason", StringComparison.OrdinalIgnoreCase) && IsZip(f))).ToList())
        {
            // A nested archive is skipped when a GeoJSON with the same stem, with every "_shp"
            // removed, already exists beside it; for example "parcelas_shp.zip" next to
            // "parcelas.geojson".
            if (File.Exists(Path.Combine(Path.GetDirectoryName(nested)!, Path.GetFileNameWithoutExtension(nested)
                .Replace("_shp", "", StringComparison.OrdinalIgnoreCase) + ".geojson"))) continue;
            // Archives whose name starts with "shapefile_" are also skipped when any extracted
            // GeoJSON sits in the same directory, judged by exact directory string comparison.
            if (Path.GetFileName(nested).StartsWith("shapefile_", StringComparison.OrdinalIgnoreCase) &&
                files.Any(f => Path.GetDirectoryName(f) == Path.GetDirectoryName(nested) &&
                    Path.GetExtension(f).Equals(".geojson", StringComparison.OrdinalIgnoreCase))) continue;
            files.AddRange(await ExtractArchive(nested,
                Path.Combine(destination, "anidado_" + Guid.NewGuid().ToString("N")), context, depth + 1));
        }
        return files;
    }

    /// <summary>
    /// Returns the path without its extension, plus the extension. Compound suffixes are tried in
    /// the listed order, so ".tif.aux.xml" wins over ".aux.xml". "d/x.shp.xml" gives ("d/x",
    /// ".shp.xml") and "d/x.dbf" gives ("d/x", ".dbf"); a name with no extension gives the whole
    /// path and an empty extension.
    /// </summary>
    private static (string Base, string Extension) ArchiveComponentPath(string path)
    {
        var complete = new[] { ".tif.aux.xml", ".tiff.aux.xml", ".img.aux.xml", ".bil.aux.xml",
            ".asc.aux.xml", ".shp.xml", ".aux.xml" }
            .FirstOrDefault(candidate => path.EndsWith(candidate, StringComparison.OrdinalIgnoreCase))
            ?? Path.GetExtension(path);
        return (path[..^complete.Length], complete);
    }

    /// <summary>
    /// Maps an entry name to a full path under root or throws. Backslashes count as separators, and
    /// a leading slash, a colon or a NUL character is rejected. Each segment must be non-empty,
    /// must not be "." or "..", must not end in a dot or space, must hold no invalid file-name
    /// characters and must not be a reserved device name.
    /// </summary>
    private static string SafeArchivePath(string root, string name)
    {
        var normalized = name.Replace('\\', '/');
        if (normalized.StartsWith('/') || normalized.Contains(':') || normalized.Contains('\0'))
            throw new InvalidDataException("El ZIP contiene una ruta absoluta o inválida.");
        // The trailing slash is trimmed so directory entries pass; a doubled slash such as "a//b"
        // leaves an empty segment and is rejected.
        var parts = normalized.TrimEnd('/').Split('/');
        if (parts.Length == 0 || parts.Any(p => p.Length == 0 || p == "." || p == ".." ||
            p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || IsReserved(p)))
            throw new InvalidDataException("El ZIP contiene una ruta insegura: " + name);
        // The root plus a trailing separator is the required prefix, so a sibling folder such as
        // "root2" does not count as inside "root".
        var basePath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
        if (!candidate.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Una ruta del ZIP sale de la carpeta de importación.");
        return candidate;
    }

    /// <summary>
    /// Only the text before the first dot is compared, in upper case. "con.txt", "Aux.geojson" and
    /// "COM1.dbf" are reserved, while "COM0" and "CONSOLE" are not.
    /// </summary>
    private static bool IsReserved(string name)
    {
        var baseName = name.Split('.')[0].ToUpperInvariant();
        return baseName is "CON" or "PRN" or "AUX" or "NUL" ||
            (baseName.Length == 4 && (baseName.StartsWith("COM") || baseName.StartsWith("LPT")) &&
                baseName[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// Walks from the given directory up to the filesystem root and throws at the first existing
    /// level marked as a reparse point. Levels that do not exist yet are skipped, so this can run
    /// before CreateDirectory.
    /// </summary>
    private static void CheckAncestors(string path)
    {
        for (var info = new DirectoryInfo(Path.GetFullPath(path)); info is not null; info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("La carpeta de importación atraviesa un enlace o punto de reanálisis.");
    }

    /// <summary>
    /// Layer kind for files that can be loaded directly; null covers sidecar files and
    /// JSON/GeoJSON, which are handled elsewhere.
    /// </summary>
    private static string? Kind(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".shp" => "shapefile", ".kml" => "kml", ".kmz" => "kmz", ".gpkg" => "geopackage",
        ".tif" or ".img" or ".asc" or ".bil" or ".tiff" or ".geotiff" => "raster", _ => null
    };

    /// <summary>
    /// Processing order matters: JSON first, which may set ProjectName, then GeoJSON, then native
    /// files. A final pass gives the project name to layers added before it was known.
    /// </summary>
    private static async Task ProcessFiles(List<string> files, Context context)
    {
        var geoJsons = files.Where(f => Path.GetExtension(f).Equals(".geojson", StringComparison.OrdinalIgnoreCase)).ToList();
        // ZallaNor exporta capas individuales y una capa consolidada redundantes.
        var separateLayers = geoJsons.Any(f => f.Replace('\\', '/')
            .Contains("/por_capa/", StringComparison.OrdinalIgnoreCase));
        // When per-layer exports under a "por_capa" folder are present, the consolidated
        // "proyecto" and "capas_consolidadas" GeoJSON files outside it are dropped, so the same
        // features are not loaded twice.
        if (separateLayers) geoJsons.RemoveAll(f => !f.Replace('\\', '/')
            .Contains("/por_capa/", StringComparison.OrdinalIgnoreCase) &&
            (Path.GetFileNameWithoutExtension(f).ToLowerInvariant() is "proyecto" or "capas_consolidadas"));
        // When the package already contains exported vector files, draws and trees are not rebuilt
        // from the JSON; plots and pre-sampling parcels are still read from it.
        var hasExportedVectors = geoJsons.Count > 0 ||
            files.Any(f => Kind(f) is "shapefile" or "kml" or "kmz" or "geopackage");
        // The return value is ignored, so unrecognised JSON files are skipped silently; parse
        // errors, a non-WGS84 CRS and unknown versions still throw.
        foreach (var file in files.Where(f => Path.GetExtension(f).Equals(".json", StringComparison.OrdinalIgnoreCase) ||
                (Path.GetExtension(f).Equals(".dason", StringComparison.OrdinalIgnoreCase) && !IsZip(f))))
            await ProcessJson(file, context, includeDraws: !hasExportedVectors, includeTrees: !hasExportedVectors);
        foreach (var geo in geoJsons) await ProcessJson(geo, context, includeDraws: true, includeTrees: true);
        // Rasters are always added. A vector file is skipped when a .geojson with the same stem
        // sits beside it, or a .kml beside a KMZ. It is also skipped when the package has GeoJSON
        // layers and the file did not come from a nested archive, except for
        // "proyecto"/"capas_consolidadas" files when per-layer exports exist.
        foreach (var file in files)
        {
            var kind = Kind(file);
            if (kind is null) continue;
            if (kind != "raster")
            {
                var sibling = Path.Combine(Path.GetDirectoryName(file)!, Path.GetFileNameWithoutExtension(file));
                if (File.Exists(sibling + ".geojson") || (kind == "kmz" && File.Exists(sibling + ".kml"))) continue;
                if (geoJsons.Count > 0 && !file.Replace('\\', '/').Contains("/anidado_", StringComparison.OrdinalIgnoreCase) &&
                    !(separateLayers && Path.GetFileNameWithoutExtension(file).ToLowerInvariant() is "proyecto" or "capas_consolidadas")) continue;
            }
            // The display name starts from the name declared in the archive and is made unique
            // against the names of the layers already collected.
            var sourceName = context.SourceNames.GetValueOrDefault(file) ?? Path.GetFileNameWithoutExtension(file);
            sourceName = LayerIdentity.UniqueDisplayName(LayerIdentity.DisplayName(sourceName),
                context.Layers.Select(layer => layer.Name));
            context.Layers.Add(new LayerSource(file, sourceName, kind, context.ProjectName));
        }
        // Only layers without a project name are updated; names already set are kept.
        for (var index = 0; index < context.Layers.Count; index++)
        {
            if (context.Layers[index].ProjectName is null && context.ProjectName is not null)
                context.Layers[index] = context.Layers[index] with { ProjectName = context.ProjectName };
        }
    }

    /// <summary>
    /// Returns true after writing the layers of a recognised document (GeoJSON, transfer, backup or
    /// project object). It returns false for a non-object root or an object with none of the known
    /// keys. It throws for oversize files, invalid JSON, a non-WGS84 CRS and unknown versions.
    /// </summary>
    private static async Task<bool> ProcessJson(string file, Context context, bool includeDraws, bool includeTrees)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        if (new FileInfo(file).Length > MaxJsonBytes) throw new InvalidDataException("Un documento JSON excede el límite de 128 MB.");
        JsonNode? root;
        // Removes a leading byte-order mark before parsing; MaxDepth 64 caps nesting so deeply
        // nested input fails as a JSON error.
        try { var text = (await File.ReadAllTextAsync(file, context.CancellationToken)).TrimStart('\uFEFF');
            root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }); }
        catch (JsonException ex) { throw new InvalidDataException("JSON inválido en " + Path.GetFileName(file) + ": " + ex.Message, ex); }
        if (root is not JsonObject o) return false;
        // The project name comes from a "proyecto"/"project" object or, failing that, from the
        // "projects" entry whose id equals "selectedProjectId".
        var project = Object(o, "proyecto", "project");
        context.ProjectName ??= Text(project, "nombre", "name");
        if (context.ProjectName is null && o["projects"] is JsonArray projects)
        {
            var selected = Text(o, "selectedProjectId");
            context.ProjectName = projects.OfType<JsonObject>().Where(p => Text(p, "id") == selected)
                .Select(p => Text(p, "name", "nombre")).FirstOrDefault();
        }
        var geoType = Text(o, "type");
        // A single Feature is wrapped in a one-item array and every feature is cloned, so the
        // nodes handed to WriteLayers belong to no other parent. A FeatureCollection without a
        // features array throws.
        if (geoType is "FeatureCollection" or "Feature")
        {
            CheckGeoJsonCrs(o);
            var features = Text(o, "type") == "Feature"
                ? new JsonArray(Net6Compat.DeepClone(o))
                : o["features"] as JsonArray;
            if (features is null) throw new InvalidDataException("El GeoJSON no contiene una lista de entidades.");
            var entities = features.OfType<JsonObject>()
                .Select(f => (JsonObject)Net6Compat.DeepClone(f)).ToList();
            var sourceName = context.SourceNames.GetValueOrDefault(file) ?? Path.GetFileNameWithoutExtension(file);
            // When every feature has properties.layer equal to "capas" and all share one non-blank
            // "nombre", that name replaces the file stem. Three features named "Rodales" give the
            // layer "Rodales"; two different names keep the stem.
            if (entities.Count > 0 && entities.All(feature =>
                Text(feature["properties"] as JsonObject, "layer") == "capas"))
            {
                var trueLayerNames = entities.Select(feature =>
                        Text(feature["properties"] as JsonObject, "nombre"))
                    .Distinct(StringComparer.Ordinal).ToList();
                if (trueLayerNames.Count == 1 && trueLayerNames[0] is { Length: > 0 } trueLayerName)
                    sourceName = trueLayerName;
            }
            await WriteLayers(entities, sourceName, context);
            return true;
        }
        // A transfer wraps its data in "contenido" and must declare version 1 or 2; a missing
        // version is rejected. Other objects are read at the top level.
        var transferencia = Text(o, "tipo") == "transferencia-a-escritorio";
        var content = transferencia ? Object(o, "contenido") : o;
        if (transferencia)
        {
            var declaredVersion = Number(o["version"]);
            if (declaredVersion is not 1 and not 2)
                throw new InvalidDataException("Versión de transferencia desconocida. Este complemento admite las versiones 1 y 2.");
            if (content is null) throw new InvalidDataException("La transferencia no tiene contenido.");
        }
        if (content is null) return false;
        // A backup that declares formatVersion must declare exactly 1, given as a number or
        // numeric text.
        if (o.ContainsKey("formatVersion") && Number(o["formatVersion"]) is not 1)
            throw new InvalidDataException("Versión de respaldo Android desconocida. Este complemento admite formatVersion 1.");
        // A plain object with none of these keys returns false, so unrelated JSON files in a
        // package are not read as survey data.
        if (!transferencia && !o.ContainsKey("formatVersion") && !o.ContainsKey("proyecto") && !o.ContainsKey("project") &&
            !o.ContainsKey("projects") && !content.ContainsKey("features") && !content.ContainsKey("draw") &&
            !content.ContainsKey("capas") && !content.ContainsKey("elementos") && !content.ContainsKey("plots") && !content.ContainsKey("parcelas")) return false;
        // Each "capas" entry is written under its own layer name, then the top-level draw list
        // under the document's name or "Capas".
        if (includeDraws)
        {
            foreach (var layer in Array(content, "capas").OfType<JsonObject>())
                await WriteDraws(Array(layer, "elementos", "features"), Text(layer, "nombre", "name") ?? "Capa", context);
            await WriteDraws(Array(content, "features", "draw", "elementos"), Text(content, "nombre", "name") ?? "Capas", context);
        }
        if (includeTrees)
        {
            // Trees from the top-level list, from each census and from each saved inventory each
            // form a separately named layer.
            await WritePoints(Array(content, "trees", "arboles"), "Árboles", context);
            foreach (var census in Array(content, "censos").OfType<JsonObject>())
                await WritePoints(Array(census, "arboles", "trees"), "Árboles - " + (Text(census, "nombre", "name") ?? "Censo"), context);
            foreach (var saved in Array(content, "savedInventories").OfType<JsonObject>())
                await WritePoints(Array(saved, "trees", "arboles"), "Árboles - " + (Text(Object(saved, "header"), "nombrePropio", "nombreSitio") ?? "Inventario"), context);
        }
        // Pre-sampling parcels are read regardless of the flags; the declared datum is passed as
        // the fallback for text coordinates.
        foreach (var stratified in Array(content, "premuestreos").OfType<JsonObject>())
            await WritePoints(Array(stratified, "parcelas"), "Premuestreo - " + (Text(stratified, "nombre") ?? "Parcelas"), context, Text(stratified, "datum"));
        var premuestreo = Object(content, "premuestreo");
        if (premuestreo is not null) await WritePoints(Array(premuestreo, "parcelas", "plots"), "Premuestreo", context, Text(premuestreo, "datum"));
        // Inventories come from the "cuadradas"/"circulares" arrays and from the single objects
        // named by the second set of keys; each key doubles as the layer-name label.
        foreach (var key in new[] { "cuadradas", "circulares" })
            foreach (var inventory in Array(content, key).OfType<JsonObject>())
                await WriteInventoryPlots(inventory, key, context);
        foreach (var key in new[] { "parcelasCuadradas", "parcelasCircularesMultiespecie" })
        {
            var inventory = Object(content, key);
            if (inventory is not null) await WriteInventoryPlots(inventory, key, context);
        }
        // A content object with "plots" is treated as an inventory itself, and a top-level
        // "parcelas" list as pre-sampling points.
        if (content.ContainsKey("plots")) await WriteInventoryPlots(content, "Parcelas", context);
        if (content.ContainsKey("parcelas")) await WritePoints(Array(content, "parcelas"), "Premuestreo", context, Text(content, "datum"));
        return true;
    }

    /// <summary>
    /// The layer name is "label - name", falling back to the metadata site name and then
    /// "Inventario"; for example, key "circulares" and name "Lote 3" give "circulares - Lote 3".
    /// metadata.crs becomes the fallback datum.
    /// </summary>
    private static async Task WriteInventoryPlots(JsonObject inventory, string label, Context context)
    {
        var metadata = Object(inventory, "metadata");
        await WritePoints(Array(inventory, "plots", "parcelas"),
            label + " - " + (Text(inventory, "name", "nombre") ?? Text(metadata, "siteName", "sitio") ?? "Inventario"),
            context, Text(metadata, "crs"));
    }

    /// <summary>
    /// Geometry and attributes may be JSON objects or JSON text (see EmbeddedObject). Items without
    /// geometry are skipped with a warning. Features are grouped by layer id, or by layer name when
    /// there is no id, and each group goes to WriteLayers.
    /// </summary>
    private static async Task WriteDraws(JsonArray items, string name, Context context)
    {
        var groups = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        foreach (var item in items.OfType<JsonObject>())
        {
            var geometry = EmbeddedObject(item, "geometria", "geometryJson", "geometry");
            if (geometry is null)
            {
                context.Warnings.Add("Una entidad de " + name + " no tiene geometría; se omitió.");
                continue;
            }
            var attrs = EmbeddedObject(item, "atributos", "attributesJson", "attributes", "properties") ?? new JsonObject();
            // Scalar top-level fields of the item overwrite attributes with the same key; nested
            // objects, arrays and photo paths are left out.
            foreach (var pair in item)
                if (pair.Key is not "geometria" and not "atributos" and not "photoPath" and
                    not "geometryJson" and not "geometry" and not "attributesJson" and not "attributes" and
                    not "properties" and not "photo_path" && pair.Value is not JsonObject and not JsonArray)
                    attrs[pair.Key] = pair.Value is null ? null : Net6Compat.DeepClone(pair.Value);
            var layerName = Text(item, "capaNombre", "layerName") ?? name;
            var key = Text(item, "capaId", "layerId") ?? layerName;
            if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<JsonObject>();
            // Set after the copy, so it always records the resolved layer name, even if the item
            // had its own "dason_capa" field.
            attrs["dason_capa"] = layerName;
            list.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = geometry, ["properties"] = attrs });
        }
        foreach (var group in groups)
            await WriteLayers(group.Value, Text((group.Value.First()["properties"] as JsonObject)!, "dason_capa") ?? name,
                context);
    }

    /// <summary>
    /// Coordinates come from a "center"/"centro" object or the item itself, as numbers or numeric
    /// strings. When both are absent, a text coordinate is read instead, and only that text path
    /// consults the datum. Every point must pass the WGS84 range check.
    /// </summary>
    private static async Task WritePoints(JsonArray items, string name, Context context, string? crs = null)
    {
        var features = new List<JsonObject>();
        foreach (var item in items.OfType<JsonObject>())
        {
            var center = Object(item, "center", "centro") ?? item;
            var lat = Number(First(center, "lat", "latitude", "latitud"));
            var lon = Number(First(center, "lon", "lng", "longitude", "longitud"));
            // If only one of latitude or longitude is present, this block is skipped and the range
            // check below drops the item with a warning.
            if (lat is null && lon is null)
            {
                var coordinate = Text(item, "coordinate", "coordenada");
                if (coordinate is null) continue;
                // The item's own datum/crs takes precedence over the fallback passed in; a null
                // datum is accepted as WGS84.
                var datum = Text(item, "datum", "crs") ?? crs;
                if (datum is not null && !IsWgs84(datum))
                {
                    context.Warnings.Add("Coordenadas de " + name + " omitidas: el texto usa " + datum + "; exporta esa capa como SHP/GeoJSON.");
                    continue;
                }
                // Accepts forms such as "Lat: -33.45 Lon: -70.66" or "Latitud -33.45 Longitud
                // -70.66", ignoring case. Otherwise the text is split on commas, semicolons or
                // spaces and must give exactly two parts, latitude first. "-33.45, -70.66" works,
                // but "-33,45 -70,66" splits into four parts and is skipped.
                var labelled = System.Text.RegularExpressions.Regex.Match(coordinate,
                    @"^\s*Lat(?:itud)?\s*:?\s*([-+]?\d+(?:\.\d+)?)\s+Lon(?:gitud)?\s*:?\s*([-+]?\d+(?:\.\d+)?)\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var parts = labelled.Success ? new[] { labelled.Groups[1].Value, labelled.Groups[2].Value } :
                    coordinate.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLat) ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedLon))
                { context.Warnings.Add("Una coordenada de " + name + " no se pudo interpretar; se omitió."); continue; }
                lat = parsedLat; lon = parsedLon;
            }
            // The range check is inclusive and needs finite values; a latitude of 100 drops the
            // item with a warning.
            if (lat is null || lon is null || !ValidPoint(lon.Value, lat.Value))
            { context.Warnings.Add("Un punto GPS de " + name + " está fuera de WGS84; se omitió."); continue; }
            // The "R" format gives identical text for identical doubles, so the key compares exact
            // coordinates. Items with no string id, including numeric ids, are never
            // de-duplicated.
            var id = Text(item, "id");
            if (id is not null && !context.PointIds.Add(id + "|" + lat.Value.ToString("R", CultureInfo.InvariantCulture) + "|" + lon.Value.ToString("R", CultureInfo.InvariantCulture)))
                continue;
            var properties = new JsonObject();
            // Scalar fields are copied, then latitud/longitud are overwritten with the resolved
            // numeric values.
            foreach (var pair in item)
                if (pair.Value is not JsonObject and not JsonArray && pair.Key is not "photoPath" and not "photo_path")
                    properties[pair.Key] = pair.Value is null ? null : Net6Compat.DeepClone(pair.Value);
            properties["latitud"] = lat.Value;
            properties["longitud"] = lon.Value;
            features.Add(new JsonObject { ["type"] = "Feature", ["properties"] = properties,
                ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(lon.Value, lat.Value) } });
        }
        // Called even when no item qualified; WriteLayers then writes no file.
        await WriteLayers(features, name, context);
    }

    /// <summary>
    /// Each geometry is expanded out of GeometryCollections, validated, counted toward MaxFeatures
    /// and grouped by family. Each part becomes its own Feature with cloned properties and id, so
    /// one collection yields several features with the same attributes. An invalid geometry throws
    /// and aborts the import, while a missing geometry is only a warning.
    /// </summary>
    private static async Task WriteLayers(List<JsonObject> features, string name, Context context)
    {
        var groups = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        foreach (var feature in features)
        {
            if (feature["geometry"] is not JsonObject geometry)
            { context.Warnings.Add("Una entidad de " + name + " no tiene geometría; se omitió."); continue; }
            foreach (var part in ExpandGeometry(geometry))
            {
                ValidateGeometry(part, name);
                if (++context.FeatureCount > MaxFeatures) throw new InvalidDataException("El paquete excede el límite de 500 000 entidades.");
                var family = Family(Text(part, "type")!);
                if (!groups.TryGetValue(family, out var list)) groups[family] = list = new List<JsonObject>();
                var properties = feature["properties"] as JsonObject ?? new JsonObject();
                list.Add(new JsonObject { ["type"] = "Feature", ["geometry"] = Net6Compat.DeepClone(part),
                    ["properties"] = Net6Compat.DeepClone(properties),
                    ["id"] = feature["id"] is null ? null : Net6Compat.DeepClone(feature["id"]!) });
            }
        }
        foreach (var group in groups)
        {
            // Properties are aligned per family file, not across the whole input.
            NormalizeSchema(group.Value);
            var collection = new JsonArray(group.Value.ToArray());
            var json = new JsonObject { ["type"] = "FeatureCollection", ["features"] = collection };
            var fileName = LayerIdentity.DisplayName(name);
            // The geometry label is appended only when the input mixes families, so a
            // single-family layer keeps its plain name.
            if (groups.Count > 1) fileName += " - " + LayerIdentity.GeometryLabel(group.Key);
            // The display name is made unique among the layers so far. Its sanitised file name
            // then gets a _N counter if a file already exists, as in "Capa.geojson" and
            // "Capa_2.geojson", since different display names can sanitise to the same file name.
            fileName = LayerIdentity.UniqueDisplayName(fileName,
                context.Layers.Select(layer => layer.Name));
            var geo = SafeName(fileName) + ".geojson";
            for (var counter = 2; File.Exists(Path.Combine(context.Folder, geo)); counter++)
                geo = SafeName(fileName) + "_" + counter + ".geojson";
            var destination = Path.Combine(context.Folder, geo);
            // CreateNew makes a name collision fail rather than overwrite.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await JsonSerializer.SerializeAsync(output, json, JsonOptions, context.CancellationToken);
            // The project name may still be null here; ProcessFiles fills it in later when it is
            // found in another file.
            context.Layers.Add(new LayerSource(destination, fileName, "geojson", context.ProjectName, null, group.Key));
        }
    }

    /// <summary>
    /// Gives every feature the same property keys, adding missing ones as null. A field whose
    /// non-null values are all numbers, or all booleans, keeps its type; otherwise every non-string
    /// value becomes its JSON text. With "dap" values 12.5 and "n/a", 12.5 becomes "12.5".
    /// </summary>
    private static void NormalizeSchema(List<JsonObject> features)
    {
        foreach (var field in features.SelectMany(f => ((JsonObject)f["properties"]!)
            .Select(p => p.Key)).Distinct(StringComparer.Ordinal).ToList())
        {
            var values = features.Select(f => f["properties"]![field]).Where(v => v is not null).ToList();
            var numeric = values.Count > 0 && values.All(v => Net6Compat.GetValueKind(v!) == JsonValueKind.Number);
            var boolean = values.Count > 0 && values.All(v =>
                Net6Compat.GetValueKind(v!) is JsonValueKind.True or JsonValueKind.False);
            foreach (var feature in features)
            {
                var properties = (JsonObject)feature["properties"]!;
                var value = properties[field];
                // GeoJSON conserva ausencias y evita heterogeneidad numérica parcial.
                if (!properties.ContainsKey(field)) properties[field] = null;
                else if (value is not null && !numeric && !boolean && Net6Compat.GetValueKind(value) != JsonValueKind.String)
                    properties[field] = value.ToJsonString();
            }
        }
        // The feature with the most non-null properties is swapped into first place;
        // OrderByDescending is stable, so ties go to the earliest such feature.
        if (features.Count > 1)
        {
            var index = features.Select((feature, position) =>
                    new { Index = position, Count = ((JsonObject)feature["properties"]!)
                        .Count(p => p.Value is not null) })
                .OrderByDescending(x => x.Count).First().Index;
            (features[0], features[index]) = (features[index], features[0]);
        }
    }

    /// <summary>
    /// Recursively flattens nested GeometryCollections, lazily; a collection without a "geometries"
    /// array yields nothing.
    /// </summary>
    private static IEnumerable<JsonObject> ExpandGeometry(JsonObject geometry)
    {
        if (Text(geometry, "type") == "GeometryCollection")
            foreach (var item in Array(geometry, "geometries").OfType<JsonObject>())
                foreach (var inner in ExpandGeometry(item)) yield return inner;
        else yield return geometry;
    }

    /// <summary>
    /// Point and MultiPoint stay separate families, lines of both kinds share POLYLINE and polygons
    /// of both kinds share POLYGON; any other type, or none, throws.
    /// </summary>
    private static string Family(string type) => type switch
    { "Point" => "POINT", "MultiPoint" => "MULTIPOINT", "LineString" or "MultiLineString" => "POLYLINE",
      "Polygon" or "MultiPolygon" => "POLYGON", _ => throw new InvalidDataException("Tipo de geometría GeoJSON no compatible: " + type) };

    private static void ValidateGeometry(JsonObject geometry, string layer)
    {
        var type = Text(geometry, "type")!;
        Family(type);
        // Depth is the number of array levels above a position: Point 0, LineString 1, Polygon 2,
        // MultiPolygon 3.
        var depth = type switch { "Point" => 0, "MultiPoint" or "LineString" => 1,
            "MultiLineString" or "Polygon" => 2, "MultiPolygon" => 3, _ => -1 };
        // Running this first guarantees that the casts below meet non-empty arrays at every level.
        CheckCoordinates(geometry["coordinates"], depth, layer);
        if (type == "LineString") CheckLine((JsonArray)geometry["coordinates"]!, layer);
        if (type == "MultiLineString") foreach (JsonNode item in (JsonArray)geometry["coordinates"]!) CheckLine((JsonArray)item, layer);
        if (type == "Polygon") CheckPolygon((JsonArray)geometry["coordinates"]!, layer);
        if (type == "MultiPolygon") foreach (JsonNode item in (JsonArray)geometry["coordinates"]!) CheckPolygon((JsonArray)item, layer);
    }

    /// <summary>
    /// Recurses depth levels, requiring each array to be non-empty. A position needs at least two
    /// members, all of them JSON numbers (numeric text is rejected), with longitude first and
    /// latitude second inside WGS84 bounds. [-70.6, -33.4, 520] passes, [200, 10] throws.
    /// </summary>
    private static void CheckCoordinates(JsonNode? node, int depth, string layer)
    {
        if (node is not JsonArray array || array.Count == 0) throw new InvalidDataException("Geometría vacía o inválida en " + layer + ".");
        if (depth > 0) { foreach (var child in array) CheckCoordinates(child, depth - 1, layer); return; }
        var lon = array.Count > 0 ? Number(array[0]) : null;
        var lat = array.Count > 1 ? Number(array[1]) : null;
        if (array.Count < 2 || array.Any(c => c is not JsonValue || Net6Compat.GetValueKind(c) != JsonValueKind.Number || Number(c) is null) ||
            lon is null || lat is null || !ValidPoint(lon.Value, lat.Value))
            throw new InvalidDataException("Coordenadas fuera de WGS84 en " + layer + ". No se asignó ni se inventó una proyección.");
    }

    /// <summary>
    /// A line needs at least two positions.
    /// </summary>
    private static void CheckLine(JsonArray line, string layer)
    { if (line.Count < 2) throw new InvalidDataException("Una línea de " + layer + " tiene menos de dos vértices."); }

    /// <summary>
    /// Each ring needs at least four positions, with the first equal to the last by deep
    /// comparison; a square ring therefore lists five positions.
    /// </summary>
    private static void CheckPolygon(JsonArray polygon, string layer)
    {
        foreach (var ring in polygon.OfType<JsonArray>())
            if (ring.Count < 4 || !Net6Compat.DeepEquals(ring[0], ring[^1]))
                throw new InvalidDataException("Un polígono de " + layer + " tiene un anillo abierto o menos de cuatro vértices.");
    }

    /// <summary>
    /// Both bounds are inclusive, so ±180 and ±90 are accepted; NaN and infinities are not.
    /// </summary>
    private static bool ValidPoint(double longitude, double latitude)
    {
        return double.IsFinite(longitude) && double.IsFinite(latitude) &&
            longitude is >= -180 and <= 180 && latitude is >= -90 and <= 90;
    }

    /// <summary>
    /// A GeoJSON without a "crs" member is accepted as WGS84. One with a "crs" must carry a
    /// WGS84-like properties.name, and a crs with no readable name is rejected.
    /// </summary>
    private static void CheckGeoJsonCrs(JsonObject root)
    {
        if (root["crs"] is not JsonNode crs) return;
        var name = Text(Object(crs as JsonObject, "properties"), "name");
        if (name is null || !IsWgs84(name)) throw new InvalidDataException("El GeoJSON declara un CRS distinto de WGS84. Usa un SHP o GeoPackage con su CRS definido.");
    }

    /// <summary>
    /// Matches "WGS84" or "WGS 84" exactly, ignoring case, or any name that contains "4326" or
    /// "CRS84", such as "EPSG:4326".
    /// </summary>
    private static bool IsWgs84(string name)
    {
        return name.Equals("WGS84", StringComparison.OrdinalIgnoreCase) || name.Equals("WGS 84", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("4326", StringComparison.OrdinalIgnoreCase) || name.Contains("CRS84", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the value of the first listed key that is present and non-null; a null object gives
    /// null.
    /// </summary>
    private static JsonNode? First(JsonObject? value, params string[] keys)
    { foreach (var key in keys) if (value?[key] is { } node) return node; return null; }
    /// <summary>
    /// Returns the first listed key holding a non-blank string; numeric values are not turned into
    /// text.
    /// </summary>
    private static string? Text(JsonObject? value, params string[] keys)
    { foreach (var key in keys) if (value?[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s)) return s; return null; }
    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with the invariant culture; NaN, infinities
    /// and text such as "12,5" give null.
    /// </summary>
    private static double? Number(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<double>(out var number)) return double.IsFinite(number) ? number : null;
        return value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number)
            ? number : null;
    }
    /// <summary>
    /// Only the first present key counts: if it holds another type, the result is null and later
    /// keys are not tried.
    /// </summary>
    private static JsonObject? Object(JsonObject? value, params string[] keys) => First(value, keys) as JsonObject;
    /// <summary>
    /// Same first-key rule as Object, but the result is never null, so callers can iterate without
    /// checks.
    /// </summary>
    private static JsonArray Array(JsonObject? value, params string[] keys) => First(value, keys) as JsonArray ?? new JsonArray();
    /// <summary>
    /// Objects are returned as clones. A non-blank string is parsed as JSON and yields null unless
    /// it is an object; invalid JSON throws and aborts the import.
    /// </summary>
    private static JsonObject? EmbeddedObject(JsonObject? value, params string[] keys)
    {
        var node = First(value, keys);
        if (node is JsonObject o) return (JsonObject)Net6Compat.DeepClone(o);
        if (node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
        try { var nested = JsonNode.Parse(s, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }); return nested as JsonObject; }
        catch (JsonException ex) { throw new InvalidDataException("Un atributo o una geometría contiene JSON inválido.", ex); }
        return null;
    }
    /// <summary>
    /// Replaces invalid file-name and control characters with '_', trims spaces and dots, falls
    /// back to "Capa" for empty or reserved results, then cuts the name to 80 characters.
    /// </summary>
    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var s = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim(' ', '.');
        if (s.Length == 0 || IsReserved(s)) s = "Capa";
        return s[..Math.Min(s.Length, 80)];
    }
}
