/*
 * Prepares the Python that runs the bundled MCP connector and opens Claude. The add-in's own
 * environment under the data folder is used when it exists; otherwise the runtime falls back to
 * the interpreter already named in Claude's config, or to the ones it knows.
 */
using System.Diagnostics;

namespace ZallaNor.ArcGISPro.Services;

internal static class ClaudeConnector
{
    public static Task<string?> EnsurePythonAsync(Action<string> status)
    {
        var python = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZallaNorArcGISPro", "python", "Scripts", "python.exe");
        if (File.Exists(python)) return Task.FromResult<string?>(python);
        status("Buscando el Python del conector…");
        return Task.FromResult<string?>(null);
    }

    /// <summary>Starts Claude through its URL handler and says what happened.</summary>
    public static string OpenClaude()
    {
        try
        {
            Process.Start(new ProcessStartInfo("claude://") { UseShellExecute = true });
            return "Abriendo Claude…";
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return "Abre Claude para usar ArcGIS Pro.";
        }
    }
}
