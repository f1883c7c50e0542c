// Stand-in of the ArcGIS Pro SDK's geoprocessing (the host is not available here): a Python toolbox
// tool runs in a python process, which gets the open project's maps and layers in the JSON file that
// ARCGIS_CURRENT_PROJECT names (read by the arcpy stand-in as the 'CURRENT' project). The tool's
// printed lines are its messages, its error output the error, and an exception fails it.
using System.Diagnostics;
using System.Text.Json;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Mapping;

namespace ArcGIS.Desktop.Core.Geoprocessing;

public enum GPMessageType { Informative, Warning, Error }

public interface IGPMessage
{
    GPMessageType Type { get; }
    string Text { get; }
}

public interface IGPResult
{
    bool IsFailed { get; }
    IEnumerable<IGPMessage> Messages { get; }
}

public static class Geoprocessing
{
    const string Launcher = """
        import runpy, sys
        from types import SimpleNamespace
        tool = runpy.run_path(sys.argv[1])[sys.argv[2]]()
        tool.execute([SimpleNamespace(valueAsText=value) for value in sys.argv[3:]], None)
        """;

    sealed record Message(GPMessageType Type, string Text) : IGPMessage;

    sealed record Result(bool IsFailed, IEnumerable<IGPMessage> Messages) : IGPResult;

    public static IReadOnlyList<string> MakeValueArray(params object[] values) => values.Select(value => value.ToString() ?? "").ToArray();

    /// <summary>Runs the tool at &lt;toolbox.pyt&gt;/&lt;tool&gt; with the values as its parameters.</summary>
    public static async Task<IGPResult> ExecuteToolAsync(string toolPath, IEnumerable<string> values)
    {
        var project = Path.GetTempFileName();
        var maps = Project.Current.GetItems<MapProjectItem>().Select(item => item.GetMap());
        await File.WriteAllTextAsync(project, JsonSerializer.Serialize(new
        {
            path = Project.Current.Path,
            active_map = MapView.Active?.Map.Name,
            maps = maps.Select(map => new { name = map.Name, layers = map.GetLayersAsFlattenedList().Select(layer => new { name = layer.Name, path = layer.GetPath().LocalPath }) })
        }));
        try
        {
            var start = new ProcessStartInfo("python") { RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["ARCGIS_CURRENT_PROJECT"] = project } };
            foreach (var argument in new[] { "-c", Launcher, Path.GetDirectoryName(toolPath)!, Path.GetFileName(toolPath) }.Concat(values))
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var messages = (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => new Message(GPMessageType.Informative, line.TrimEnd('\r')))
                .Concat(string.IsNullOrWhiteSpace(await errors) ? Array.Empty<Message>() : new[] { new Message(GPMessageType.Error, (await errors).Trim()) });
            return new Result(process.ExitCode != 0, messages.ToArray());
        }
        finally { File.Delete(project); }
    }
}
