/*
 * Prepares the Python that runs the bundled MCP connector and opens Claude. The add-in's own
 * environment under the data folder is used, made from ArcGIS Pro's Python when it is missing; when
 * it can't be made, the runtime falls back to the interpreter already named in Claude's config, or
 * to the ones it knows.
 */
using System.Diagnostics;

namespace ZallaNor.ArcGISPro.Services;

internal static class ClaudeConnector
{
    /// <summary>
    /// The interpreter of the add-in's own environment (the python folder of the data folder),
    /// made first from ArcGIS Pro's Python as Preparar-MCP.ps1 does; null when it can't be made.
    /// </summary>
    public static async Task<string?> EnsurePythonAsync(Action<string> status)
    {
        var environment = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZallaNorArcGISPro", "python");
        if (Interpreter(environment) is { } python) return python;
        status("Preparando el Python del conector con el de ArcGIS Pro…");
        // The connector needs only the standard library, so the environment is made without pip.
        try { await ArcGisImporter.RunPythonAsync("-m", "venv", "--without-pip", environment); }
        catch (System.ComponentModel.Win32Exception) { }
        return Interpreter(environment);
    }

    /// <summary>Scripts\python.exe on Windows; bin/python where the environment has that layout.</summary>
    private static string? Interpreter(string environment) =>
        new[] { Path.Combine(environment, "Scripts", "python.exe"), Path.Combine(environment, "bin", "python") }.FirstOrDefault(File.Exists);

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
