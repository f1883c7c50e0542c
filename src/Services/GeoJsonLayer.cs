/*
 * Turns a GeoJSON FeatureCollection, given as a path, a string or UTF-8 bytes, into one geometry
 * kind, typed attribute fields, and a shape and value row for each feature. Build makes two passes
 * over the features. The first checks structure, CRS and coordinate ranges, and collects property
 * names in first-seen order along with the set of geometry kinds. After each field's type is
 * inferred from all of its values, the second pass reads shapes and converts every value to its
 * field's type. Field names come from UniqueFieldName, which shares one used-name set seeded with
 * the geometry's system fields, so property order decides which name gets a numeric suffix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>
/// Immutable result of a parse; the constructor is private, so only Read and the Parse overloads
/// create it.
/// </summary>
public sealed class GeoJsonLayer
{
    /// <summary>
    /// Bound used by FieldTypeOf: integer columns whose values fall outside plus or minus this
    /// value are stored as Text instead of Double.
    /// </summary>
    private const long SafeInteger = 9007199254740992L;

    /// <summary>
    /// One of POINT, MULTIPOINT, POLYLINE or POLYGON, taken from the values of Geometries.
    /// </summary>
    public string GeometryType { get; }

    /// <summary>
    /// True when any position in any feature has a third number; 2D positions in the same layer
    /// then carry Z 0.
    /// </summary>
    public bool HasZ { get; }

    public IReadOnlyList<GeoJsonField> Fields { get; }

    public IReadOnlyList<GeoJsonFeature> Features { get; }

    private GeoJsonLayer(string geometryType, bool hasZ, IReadOnlyList<GeoJsonField> fields, IReadOnlyList<GeoJsonFeature> features)
    {
        GeometryType = geometryType;
        HasZ = hasZ;
        Fields = fields;
        Features = features;
    }

    /// <summary>
    /// Names the feature class holds besides the attributes. Build seeds the used-name set with
    /// them case-insensitively, so a property "shape" on a polygon layer becomes "shape_2".
    /// </summary>
    public static IEnumerable<string> SystemFields(string geometryType) => geometryType switch
    {
        "POLYGON" => new[] { "OBJECTID", "Shape", "Shape_Length", "Shape_Area" },
        "POLYLINE" => new[] { "OBJECTID", "Shape", "Shape_Length" },
        _ => new[] { "OBJECTID", "Shape" }
    };

    // Parse acepta un UTF-8 BOM al inicio (Python utf-8-sig): los exporters lo escriben sin pensar.
    // El BOM es el único byte que se admite antes; cualquier otro es un JSON inválido.
    public static GeoJsonLayer Read(string path) => Parse(File.ReadAllBytes(path));

    /// <summary>
    /// A string starting with U+FEFF encodes to the BOM bytes, which the byte overload then skips.
    /// </summary>
    public static GeoJsonLayer Parse(string json) => Parse(Encoding.UTF8.GetBytes(json));

    public static GeoJsonLayer Parse(byte[] utf8)
    {
        // Skip the three BOM bytes so the parser starts at the first JSON character.
        var start = utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF ? 3 : 0;
        JsonDocument document;
        try
        {
            // Nesting deeper than 512 levels makes the parser throw JsonException, which is
            // reported like any other syntax error.
            document = JsonDocument.Parse(utf8.AsMemory(start), new JsonDocumentOptions { MaxDepth = 512 });
        }
        catch (JsonException error)
        {
            throw new GeoJsonFormatException("El archivo no es un JSON válido: " + error.Message);
        }
        // Nothing in the returned layer refers to the document, because shapes hold doubles and
        // values are converted to strings and numbers, so the document can be disposed here.
        using (document)
        {
            return Build(document.RootElement);
        }
    }

    private static GeoJsonLayer Build(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || Member(root, "type") is not { ValueKind: JsonValueKind.String } typeElement || typeElement.GetString() != "FeatureCollection")
            throw new GeoJsonFormatException("Se necesita un FeatureCollection GeoJSON.");
        // CRS is checked at the collection, the feature and the geometry level; an absent or null
        // crs member passes at each one.
        ValidateCrs(root);
        if (Member(root, "features") is not { ValueKind: JsonValueKind.Array } features || features.GetArrayLength() == 0)
            throw new GeoJsonFormatException("El GeoJSON no contiene entidades.");

        // Materialised so both passes index the same features by position.
        var list = features.EnumerateArray().ToList();
        var geometries = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();
        // names keeps first-seen order and seen answers membership; together they fix the field
        // order across features.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var propertyGroups = new List<Properties>(list.Count);
        var hasZ = false;

        for (var index = 0; index < list.Count; index++)
        {
            var feature = list[index];
            if (feature.ValueKind != JsonValueKind.Object || Member(feature, "type") is not { ValueKind: JsonValueKind.String } featureType || featureType.GetString() != "Feature")
                throw new GeoJsonFormatException($"Entidad {index + 1} no válida.");
            ValidateCrs(feature);
            var properties = ReadProperties(feature);
            propertyGroups.Add(properties);
            foreach (var key in properties.Keys)
            {
                if (seen.Add(key)) names.Add(key);
            }

            // A missing or null geometry is allowed and adds no kind, but a collection whose
            // geometries are all null still fails the one-kind check below.
            if (Member(feature, "geometry") is { } geometry && geometry.ValueKind != JsonValueKind.Null)
            {
                if (geometry.ValueKind != JsonValueKind.Object || Member(geometry, "type") is not { ValueKind: JsonValueKind.String } geometryType || !Geometries.TryGetValue(geometryType.GetString()!, out var kind))
                    throw new GeoJsonFormatException($"Tipo de geometría no admitido en entidad {index + 1}.");
                ValidateCrs(geometry);
                geometries.Add(kind);
                // Positions are range-checked in this pass, so a bad coordinate stops the import
                // before any field is typed or named.
                hasZ |= ValidateCoordinates(Member(geometry, "coordinates"));
            }
        }

        // Point and MultiPoint count as different kinds, while LineString with MultiLineString, or
        // Polygon with MultiPolygon, map to one kind and may mix.
        if (geometries.Count != 1) throw new GeoJsonFormatException("La clase requiere un solo tipo de geometría. Separa puntos, multipuntos, líneas y polígonos.");
        var layerGeometryType = geometries.Single()!;
        var used = new HashSet<string>(SystemFields(layerGeometryType), StringComparer.OrdinalIgnoreCase);

        var fields = new List<GeoJsonField>(names.Count);
        foreach (var original in names)
        {
            // A missing key and a JSON null both give null, so a field's type depends only on the
            // features that carry a value.
            var values = propertyGroups.Select(p => p.Get(original)).ToArray();
            var (type, length) = FieldTypeOf(values);
            fields.Add(new GeoJsonField(original, UniqueFieldName(original, used), type, length));
        }

        var result = new List<GeoJsonFeature>(list.Count);
        for (var index = 0; index < list.Count; index++)
        {
            var feature = list[index];
            // Only an object geometry is read; the first pass has already rejected every other
            // non-null kind.
            var geometry = Member(feature, "geometry") is { ValueKind: JsonValueKind.Object } value ? ReadShape(value, index) : null;
            var values = new object?[fields.Count];
            for (var column = 0; column < fields.Count; column++)
                values[column] = Convert(propertyGroups[index].Get(fields[column].Original), fields[column].Type);
            result.Add(new GeoJsonFeature(geometry, values));
        }
        return new GeoJsonLayer(layerGeometryType, hasZ, fields, result);
    }

    /// <summary>
    /// Scans every property and keeps the last match, so with duplicate keys the last one wins.
    /// Returns null when the member is absent, which differs from a member holding JSON null.
    /// </summary>
    private static JsonElement? Member(JsonElement element, string name)
    {
        JsonElement? found = null;
        foreach (var property in element.EnumerateObject())
        {
            if (property.NameEquals(name)) found = property.Value;
        }
        return found;
    }

    private static void ValidateCrs(JsonElement element)
    {
        // No crs member, or crs: null, is accepted without further checks.
        if (Member(element, "crs") is not { ValueKind: not JsonValueKind.Null } crs) return;
        if (crs.ValueKind != JsonValueKind.Object
            || Member(crs, "type") is not { ValueKind: JsonValueKind.String } type
            || type.GetString() != "name")
            throw new GeoJsonFormatException("CRS no reconocido. Exporta la capa a GeoJSON WGS 84 (EPSG:4326).");
        // A non-string name is compared by its raw JSON text. A missing name becomes empty, which
        // no AcceptedCrs entry matches, so it throws.
        var name = Member(crs, "properties") is { ValueKind: JsonValueKind.Object } properties && Member(properties, "name") is { } value
                ? value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText()
                : "";
        // Upper-cased so the lookup ignores case; e.g. "urn:ogc:def:crs:ogc:1.3:crs84" matches.
        name = name.ToUpperInvariant();
        if (!AcceptedCrs.Contains(name)) throw new GeoJsonFormatException("CRS '" + name + "' no admitido. Reproyecta a WGS 84 antes de importar.");
    }

    private static bool ValidateCoordinates(JsonElement? coordinates)
    {
        if (coordinates is not { ValueKind: JsonValueKind.Array } value || value.GetArrayLength() == 0)
            throw new GeoJsonFormatException("La geometría contiene coordenadas vacías o inválidas.");
        // A first element that is a number marks a position; anything else is treated as a nested
        // array and checked recursively, so nesting depth is not matched to the geometry type
        // here.
        if (value[0].ValueKind == JsonValueKind.Number)
        {
            if ((value.GetArrayLength() != 2 && value.GetArrayLength() != 3) || value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.Number || !double.IsFinite(Number(item))))
                throw new GeoJsonFormatException("Cada coordenada debe tener longitud, latitud y altitud opcional.");
            // Longitude must lie in [-180, 180] and latitude in [-90, 90]; a projected easting
            // such as 500000 fails here.
            if (Number(value[0]) < -180 || Number(value[0]) > 180 || Number(value[1]) < -90 || Number(value[1]) > 90)
                throw new GeoJsonFormatException("Coordenadas fuera de WGS 84. Revisa el CRS de origen antes de importar.");
            return value.GetArrayLength() == 3;
        }
        var hasZ = false;
        foreach (var item in value.EnumerateArray())
            hasZ |= ValidateCoordinates(item);
        // True if any position below this array has an altitude.
        return hasZ;
    }

    private static GeoJsonShape? ReadShape(JsonElement geometry, int index)
    {
        // Both members exist, because the first pass validated type and coordinates on this same
        // element.
        var type = Member(geometry, "type")!.Value.GetString()!;
        var value = Member(geometry, "coordinates")!.Value;
        try
        {
            // A Point becomes one part with one position, MultiPoint and LineString one part each,
            // and MultiLineString one part per line. Polygon gives one part per ring, and
            // MultiPolygon, the default arm, flattens every polygon's rings into one list.
            return type switch
            {
                "Point" => new GeoJsonShape(new[] { new[] { Position(value) } }),
                "MultiPoint" => new GeoJsonShape(new[] { Positions(value) }),
                "LineString" => new GeoJsonShape(new[] { Positions(value) }),
                "MultiLineString" => new GeoJsonShape(value.EnumerateArray().Select(Positions).ToList()),
                "Polygon" => new GeoJsonShape(Rings(value)),
                _ => new GeoJsonShape(value.EnumerateArray().SelectMany(Rings).ToList())
            };
        }
        catch (InvalidOperationException)
        {
            // Position, Positions and Rings throw InvalidOperationException when nesting doesn't
            // fit the type, as does enumerating a JsonElement of the wrong kind; e.g. a LineString
            // given [1,2] reaches Position with a bare number.
            throw new GeoJsonFormatException($"La geometría {type} de la entidad {index + 1} no tiene la forma que pide GeoJSON.");
        }
    }

    /// <summary>
    /// The remaining elements were already checked as finite numbers by ValidateCoordinates; a 2D
    /// position gets Z 0.
    /// </summary>
    private static GeoJsonPosition Position(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() is not (2 or 3) || value[0].ValueKind != JsonValueKind.Number)
            throw new InvalidOperationException();
        return new GeoJsonPosition(Number(value[0]), Number(value[1]), value.GetArrayLength() is 3 ? Number(value[2]) : 0);
    }

    /// <summary>
    /// Parses the literal text with invariant culture; a literal beyond double range yields
    /// infinity rather than throwing, which callers catch with IsFinite.
    /// </summary>
    private static double Number(JsonElement value) => double.Parse(value.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static IReadOnlyList<GeoJsonPosition> Positions(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new InvalidOperationException();
        return value.EnumerateArray().Select(Position).ToList();
    }

    /// <summary>
    /// Within one polygon the first ring is made clockwise as the exterior and every later ring
    /// counter-clockwise as a hole; for a MultiPolygon this runs once per polygon.
    /// </summary>
    private static List<IReadOnlyList<GeoJsonPosition>> Rings(JsonElement polygon)
    {
        if (polygon.ValueKind != JsonValueKind.Array) throw new InvalidOperationException();
        var output = new List<IReadOnlyList<GeoJsonPosition>>();
        var exterior = true;
        foreach (var item in polygon.EnumerateArray())
        {
            output.Add(Orient(Positions(item), clockwise: exterior));
            exterior = false;
        }
        return output;
    }

    // El sentido pertenece al shape, no al GeoJSON: el anillo exterior queda en sentido
    // horario (área negativa) y los huecos en sentido antihorario.
    public static IReadOnlyList<GeoJsonPosition> Orient(IReadOnlyList<GeoJsonPosition> ring, bool clockwise)
    {
        var area = SignedArea(ring);
        // A zero area, as for an empty or degenerate ring, keeps the input order; otherwise the
        // ring is reversed only when its current sense differs from the one requested.
        if (area == 0 || (area < 0) == clockwise) return ring;
        var reversed = ring.ToList();
        reversed.Reverse();
        return reversed;
    }

    /// <summary>
    /// Shoelace sum over consecutive points, wrapping from last to first; a closing point equal to
    /// the first adds zero. E.g. (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, an area of 1,
    /// positive and so counter-clockwise. An empty ring skips the loop and returns 0.
    /// </summary>
    public static double SignedArea(IReadOnlyList<GeoJsonPosition> ring)
    {
        double area = 0;
        for (var index = 0; index < ring.Count; index++)
        {
            var point = ring[index];
            var next = ring[(index + 1) % ring.Count];
            area += point.X * next.Y - next.X * point.Y;
        }
        return area / 2;
    }

    private static Properties ReadProperties(JsonElement feature)
    {
        var properties = new Properties();
        // Missing or null properties give an empty set; any other non-object value is rejected.
        if (Member(feature, "properties") is not { ValueKind: not JsonValueKind.Null } value) return properties;
        if (value.ValueKind != JsonValueKind.Object) throw new GeoJsonFormatException("Los atributos de una entidad deben ser un objeto JSON o null.");
        foreach (var property in value.EnumerateObject())
            properties.Set(property.Name, property.Value);
        return properties;
    }

    // Clasificación por el literal: un JSON "1.0" es Float aunque su valor sea entero.
    private enum Kind { Bool, Integer, Float, Other }

    private static Kind KindOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => Kind.Bool,
        JsonValueKind.Number => IsIntegerLiteral(value) ? Kind.Integer : Kind.Float,
        _ => Kind.Other
    };

    // Número sin "." ni "e": el único que se trata como entero.
    private static bool IsIntegerLiteral(JsonElement value) => value.GetRawText().IndexOfAny(new[] { '.', 'e', 'E' }) < 0;

    /// <summary>
    /// Bools map to 1 and 0 so that mixed bool and integer columns can be stored as numbers; an
    /// integer literal outside Int64 gives null.
    /// </summary>
    private static long? IntegerOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => value.TryGetInt64(out var parsed) ? parsed : null
    };

    /// <summary>
    /// Picks the narrowest type for a column. All bools give Short; bools and integers within Int32
    /// give Long; any float, or integers beyond Int32 but within SafeInteger, give Double;
    /// everything else gives Text. E.g. true, 3 gives Long with true stored as 1; 1, 2.5 gives
    /// Double; 1, "a" gives Text.
    /// </summary>
    private static (GeoJsonFieldType Type, int Length) FieldTypeOf(IReadOnlyList<JsonElement?> values)
    {
        // Nulls are left out of typing but still count toward nothing else, so a column that is
        // mostly null types from its few values.
        var present = values.Where(v => v is not null).Select(v => v!.Value).ToList();
        var kinds = present.Select(KindOf).ToList();
        if (present.Count > 0
            && kinds.All(k => k is Kind.Bool))
            return (GeoJsonFieldType.Short, 0);

        if (present.Count > 0 && kinds.All(k => k is not Kind.Other))
        {
            // Bool and Integer entries as longs. A null here, from an integer too large for Int64,
            // fails every range test, and the column falls through to Text.
            var integers = present.Where((_, i) => kinds[i] is not Kind.Float).Select(IntegerOf).ToList();
            if (kinds.All(k => k is not Kind.Float))
            {
                if (integers.All(v => v is >= int.MinValue and <= int.MaxValue)) return (GeoJsonFieldType.Long, 0);
                if (integers.All(v => v is >= -SafeInteger and <= SafeInteger)) return (GeoJsonFieldType.Double, 0);
            }
            else if (integers.All(v => v is >= -SafeInteger and <= SafeInteger))
            {
                return (GeoJsonFieldType.Double, 0);
            }
        }

        // Text length is the longest value in code points, at least 1; an all-null column becomes
        // Text of length 1.
        var length = Math.Max(1, values.Where(v => v is not null).Select(v => CodePoints(TextOf(v!.Value))).DefaultIfEmpty(1).Max());
        return (GeoJsonFieldType.Text, length);
    }

    /// <summary>
    /// Mirrors FieldTypeOf, so each arm sees only values that passed that type's test. A float
    /// literal beyond double range still reaches Double as infinity, so it throws here instead.
    /// </summary>
    private static object? Convert(JsonElement? value, GeoJsonFieldType type)
    {
        if (value is not { } present) return null;
        return type switch
        {
            GeoJsonFieldType.Short => (short)(present.ValueKind == JsonValueKind.True ? 1 : 0),
            GeoJsonFieldType.Long => (int)IntegerOf(present)!.Value,
            GeoJsonFieldType.Double => KindOf(present) is not Kind.Float ? (double)IntegerOf(present)!.Value
                : Number(present) is var number && double.IsFinite(number) ? number
                : throw new GeoJsonFormatException("El GeoJSON trae un número fuera de rango: " + present.GetRawText()),
            _ => TextOf(present)
        };
    }

    /// <summary>
    /// Counts each surrogate pair once by skipping low surrogates; e.g. "a" followed by an emoji
    /// counts 2, not 3.
    /// </summary>
    private static int CodePoints(string text)
    {
        var count = 0;
        foreach (var character in text)
        {
            if (!char.IsLowSurrogate(character)) count++;
        }
        return count;
    }

    /// <summary>
    /// Strings come back as-is and numbers through NumberText; bools, objects and arrays become
    /// compact JSON, e.g. true gives "true".
    /// </summary>
    public static string TextOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Number => NumberText(value),
        _ => PythonJson(value)
    };

    // Texto en formato Python de los atributos numéricos.
    private static string NumberText(JsonElement value)
    {
        var raw = value.GetRawText();
        // Any literal with a point or an exponent is reformatted, so "1.50" gives "1.5" and "1e3"
        // gives "1000.0".
        if (!IsIntegerLiteral(value)) return PythonFloat(Number(value));
        // Integer literals keep their exact text, except "-0", which becomes "0".
        return raw == "-0" ? "0" : raw;
    }

    public static string PythonFloat(double value)
    {
        if (double.IsNaN(value)) return "nan";
        if (double.IsInfinity(value)) return value > 0 ? "inf" : "-inf";
        // Catches -0.0 as well, so it prints "-0.0".
        var sign = value < 0 || (value == 0 && double.IsNegative(value)) ? "-" : "";
        if (value == 0) return sign + "0.0";
        // "R" gives the shortest round-trip digits, possibly with an E exponent that is split off
        // next.
        var shortest = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
        var exponent = 0;
        var marker = shortest.IndexOfAny(new[] { 'E', 'e' });
        if (marker >= 0)
        {
            exponent = int.Parse(shortest[(marker + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            shortest = shortest[..marker];
        }
        var point = shortest.IndexOf('.');
        var digits = point < 0 ? shortest : shortest.Remove(point, 1);
        // decimalExponent places the point relative to the digit string, so value = 0.digits ×
        // 10^decimalExponent. E.g. 0.001 gives digits "0001" with exponent 1; dropping three
        // leading zeros leaves "1" with exponent -2.
        var decimalExponent = (point < 0 ? shortest.Length : point) + exponent;
        var leading = digits.Length - digits.TrimStart('0').Length;
        digits = digits[leading..].TrimEnd('0');
        decimalExponent -= leading;

        // Scientific form is used below 1e-4 and from 1e16 up. E.g. "1E-05" gives digits "1" and
        // exponent -4, so the output is "1e-05"; "1E+16" gives exponent 17, so the output is
        // "1e+16".
        if (decimalExponent is <= -4 or > 16)
        {
            var mantissa = digits.Length == 1 ? digits : digits[..1] + "." + digits[1..];
            var magnitude = decimalExponent - 1;
            // The exponent always has a sign and at least two digits.
            return sign + mantissa + "e" + (magnitude < 0 ? "-" : "+") + Math.Abs(magnitude).ToString("00", CultureInfo.InvariantCulture);
        }
        // E.g. digits "1" with exponent -2 gives "0." + "00" + "1" = "0.001".
        if (decimalExponent <= 0) return sign + "0." + new string('0', -decimalExponent) + digits;
        // Whole values get padding zeros and ".0"; "1E+15" gives "1", fifteen zeros, then ".0".
        if (decimalExponent >= digits.Length) return sign + digits + new string('0', decimalExponent - digits.Length) + ".0";
        // E.g. 123.45 has digits "12345" with exponent 3, giving "123.45".
        return sign + digits[..decimalExponent] + "." + digits[decimalExponent..];
    }

    private static string PythonJson(JsonElement value)
    {
        var builder = new StringBuilder();
        WriteJson(builder, value);
        return builder.ToString();
    }

    /// <summary>
    /// Writes compact JSON with no spaces; nested numbers go through NumberText, so 1.50 inside an
    /// array prints as 1.5.
    /// </summary>
    private static void WriteJson(StringBuilder builder, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new List<string>();
                var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    // A repeated key keeps its first position but takes its last value, the same
                    // rule Properties applies.
                    if (!values.ContainsKey(property.Name)) names.Add(property.Name);
                    values[property.Name] = property.Value;
                }
                builder.Append('{');
                for (var index = 0; index < names.Count; index++)
                {
                    if (index > 0) builder.Append(',');
                    WriteString(builder, names[index]);
                    builder.Append(':');
                    WriteJson(builder, values[names[index]]);
                }
                builder.Append('}');
                break;
            case JsonValueKind.Array:
                builder.Append('[');
                var first = true;
                foreach (var item in value.EnumerateArray())
                {
                    if (!first) builder.Append(',');
                    WriteJson(builder, item);
                    first = false;
                }
                builder.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(builder, value.GetString()!);
                break;
            case JsonValueKind.Number:
                builder.Append(NumberText(value));
                break;
            case JsonValueKind.True:
                builder.Append("true");
                break;
            case JsonValueKind.False:
                builder.Append("false");
                break;
            default:
                builder.Append("null");
                break;
        }
    }

    /// <summary>
    /// Escapes quote, backslash and control characters below U+0020; every other character,
    /// non-ASCII included, is written as it is.
    /// </summary>
    private static void WriteString(StringBuilder builder, string text)
    {
        builder.Append('"');
        foreach (var character in text)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                default:
                    if (character < 0x20) builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    else builder.Append(character);
                    break;
            }
        }
        builder.Append('"');
    }

    public static string ValidateFieldName(string name)
    {
        // Empty input returns empty; UniqueFieldName substitutes a default name before calling.
        if (name.Length == 0) return "";
        var trimmed = name.Trim(' ');
        // Only spaces are trimmed, and a name made only of spaces becomes "F".
        if (trimmed.Length == 0) return "F";
        var builder = new StringBuilder();
        var runes = trimmed.EnumerateRunes().ToList();
        var first = runes[0];
        // An ASCII digit as the first rune, or a first rune that is not a letter, digit or
        // underscore, gets an F prefix, while other Unicode digits get none. E.g. "2 km" gives
        // "F2_km" and "@x" gives "F_x".
        if (first.Value is >= '0' and <= '9' || (!Rune.IsLetter(first) && !Rune.IsDigit(first) && first.Value != '_'))
            builder.Append('F');
        foreach (var rune in runes)
            builder.Append(Rune.IsLetter(rune) || Rune.IsDigit(rune) || rune.Value == '_' ? rune.ToString() : "_");
        // Cut after prefixing to 64 runes; a reserved word such as "select" then gets a trailing
        // underscore.
        var candidate = Cut(builder.ToString(), 64);
        return Reserved.Contains(candidate) ? candidate + "_" : candidate;
    }

    public static string UniqueFieldName(string original, ISet<string> used)
    {
        // The basis keeps 60 runes and numbered tries keep 55 plus "_n", counting up from 2 until
        // the name is free in used, and the winner is added. With "Name" taken in Build's
        // case-insensitive set, "name" becomes "name_2".
        var basis = Cut(ValidateFieldName(original.Length == 0 ? "campo" : original), 60);
        var candidate = basis;
        var numeral = 2;
        while (used.Contains(candidate))
        {
            candidate = ValidateFieldName(Cut(basis, 55) + "_" + numeral.ToString(CultureInfo.InvariantCulture));
            numeral++;
        }
        used.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Counts runes, so a surrogate pair is never split; a count of 0 gives an empty string.
    /// </summary>
    public static string Cut(string text, int count)
    {
        var builder = new StringBuilder();
        var copied = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (copied++ == count) break;
            builder.Append(rune.ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Maps GeoJSON types to layer kinds; any type not listed here is rejected in Build.
    /// </summary>
    private static readonly Dictionary<string, string> Geometries = new(StringComparer.Ordinal)
    {
        ["Point"] = "POINT",
        ["MultiPoint"] = "MULTIPOINT",
        ["LineString"] = "POLYLINE",
        ["MultiLineString"] = "POLYLINE",
        ["Polygon"] = "POLYGON",
        ["MultiPolygon"] = "POLYGON"
    };

    /// <summary>
    /// Entries are upper-case because ValidateCrs upper-cases the name before the lookup.
    /// </summary>
    private static readonly HashSet<string> AcceptedCrs = new(StringComparer.Ordinal)
    {
        "EPSG:4326",
        "URN:OGC:DEF:CRS:EPSG::4326",
        "URN:OGC:DEF:CRS:EPSG:6.6:4326",
        "OGC:CRS84",
        "CRS84",
        "URN:OGC:DEF:CRS:OGC:1.3:CRS84",
        "HTTP://WWW.OPENGIS.NET/DEF/CRS/OGC/1.3/CRS84"
    };

    /// <summary>
    /// Matched case-insensitively, so "Select" also gets an underscore.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "ALTER", "AND", "BETWEEN", "BY", "COLUMN", "CREATE", "DELETE", "DROP", "EXISTS",
        "FOR", "FROM", "GROUP", "HAVING", "IN", "INSERT", "INTO", "IS", "LIKE", "NOT", "NULL",
        "OR", "ORDER", "SELECT", "SET", "TABLE", "UPDATE", "VALUES", "WHERE"
    };

    /// <summary>
    /// Holds one feature's attributes in document order. With a repeated key the first position is
    /// kept and the last value wins, and Get treats JSON null as absent.
    /// </summary>
    private sealed class Properties
    {
        private readonly Dictionary<string, JsonElement> _values = new(StringComparer.Ordinal);

        public List<string> Keys { get; } = new();

        public void Set(string key, JsonElement value)
        {
            if (!_values.ContainsKey(key)) Keys.Add(key);
            _values[key] = value;
        }

        public JsonElement? Get(string key) =>
            _values.TryGetValue(key, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;
    }
}
