/*
 * Names and identities of the layers a package yields. Two layers are the same when they are of
 * the same kind and geometry and their files hold the same bytes; display names are tidied and
 * made unique among the layers already collected.
 */
namespace ZallaNor.ArcGISPro.Services;

internal static class LayerIdentity
{
    public static async Task<string> CreateAsync(LayerSource layer, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(layer.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        cancellationToken.ThrowIfCancellationRequested();
        return layer.Kind + ":" + layer.Geometry + ":" + Convert.ToHexString(Net6Compat.Sha256(stream));
    }

    /// <summary>Underscores become spaces and runs of white space one space; an empty name is "Capa".</summary>
    public static string DisplayName(string name)
    {
        var text = string.Join(' ', name.Replace('_', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length == 0 ? "Capa" : text;
    }

    /// <summary>"Capa" stays as it is while free; taken, it becomes "Capa (2)", "Capa (3)" and so on.</summary>
    public static string UniqueDisplayName(string name, IEnumerable<string> taken)
    {
        var used = new HashSet<string>(taken, StringComparer.CurrentCultureIgnoreCase);
        var candidate = name;
        for (var counter = 2; used.Contains(candidate); counter++) candidate = $"{name} ({counter})";
        return candidate;
    }

    public static string GeometryLabel(string family) => family switch
    {
        "POINT" => "puntos",
        "MULTIPOINT" => "multipuntos",
        "POLYLINE" => "líneas",
        _ => "polígonos"
    };
}
