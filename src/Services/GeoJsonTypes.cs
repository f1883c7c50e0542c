/*
 * The parts of a parsed GeoJSON layer (see GeoJsonLayer): positions, shapes made of parts (rings
 * or paths), typed attribute fields and features, and the error raised for a file it refuses.
 */
namespace ZallaNor.ArcGISPro.Services;

public readonly record struct GeoJsonPosition(double X, double Y, double Z);

/// <summary>A geometry as a list of parts; a point has one part with one position.</summary>
public sealed record GeoJsonShape(IReadOnlyList<IReadOnlyList<GeoJsonPosition>> Parts);

public enum GeoJsonFieldType { Short, Long, Double, Text }

/// <summary>Original is the property name in the file, Name the field name in the class.</summary>
public sealed record GeoJsonField(string Original, string Name, GeoJsonFieldType Type, int Length);

public sealed record GeoJsonFeature(GeoJsonShape? Shape, IReadOnlyList<object?> Values);

public sealed class GeoJsonFormatException : Exception
{
    public GeoJsonFormatException(string message) : base(message) { }
}
