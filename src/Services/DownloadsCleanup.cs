/*
 * Frees the downloads folder at start-up: import folders and downloaded packages untouched for a
 * week, and partial downloads older than a day, are deleted. What is in use stays.
 */
namespace ZallaNor.ArcGISPro.Services;

public static class DownloadsCleanup
{
    public static (int Folders, int Files, long Bytes) Run(string directory, DateTime utcNow)
    {
        int folders = 0, files = 0;
        long bytes = 0;
        if (!Directory.Exists(directory)) return (0, 0, 0);
        foreach (var folder in new DirectoryInfo(directory).GetDirectories())
        {
            var contents = folder.GetFiles("*", SearchOption.AllDirectories);
            var last = contents.Select(f => f.LastWriteTimeUtc).Append(folder.LastWriteTimeUtc).Max();
            if (utcNow - last < TimeSpan.FromDays(7)) continue;
            try
            {
                folder.Delete(recursive: true);
                folders++;
                bytes += contents.Sum(f => f.Length);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        foreach (var file in new DirectoryInfo(directory).GetFiles("*", SearchOption.TopDirectoryOnly))
        {
            var age = file.Name.EndsWith(".part", StringComparison.Ordinal) ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7);
            if (utcNow - file.LastWriteTimeUtc < age) continue;
            try
            {
                var length = file.Length;
                file.Delete();
                files++;
                bytes += length;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (folders, files, bytes);
    }
}
