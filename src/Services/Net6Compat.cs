/*
 * Helpers for JSON nodes, argument checks, ASCII tests, elapsed time and SHA-256 hashing; they
 * share no state and can be called in any order. GetValueKind drives DeepEquals, which first
 * requires both sides to report the same kind, then recurses through objects and arrays, then
 * compares scalars as decimal, as string or as serialized text. DeepClone round-trips a node
 * through its JSON text, so the copy is a separate tree with no parent.
 */
#nullable enable annotations

#pragma warning disable CA1031
// Este ensamblado apunta a .NET 6. Aquí están equivalentes de API que
// llegaron en versiones posteriores:
//   - GetValueKind y DeepEquals de JsonNode (.NET 8);
//   - ArgumentException.ThrowIfNullOrWhiteSpace (.NET 8) y
//     char.IsAsciiLetterOrDigit (.NET 7);
//   - Stopwatch.GetElapsedTime (.NET 7); sale de Stopwatch.GetTimestamp,
//     que es lo que esa API hace por dentro;
//   - el resumen SHA-256 de un flujo.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZallaNor.ArcGISPro.Services;

internal static class Net6Compat
{
    /// <summary>
    /// Copia un valor JSON ya construido.
    /// </summary>
    /// <remarks>
    /// Hace falta porque un <c>JsonNode</c> solo puede tener un padre.
    /// </remarks>
    public static JsonNode DeepClone(this JsonNode node)
    {
        // The node is written out and parsed back, so the result shares nothing with the source.
        // MaxDepth of 256 lets nesting deeper than the parser's default limit of 64 survive the
        // round trip.
        string json = node.ToJsonString();
        JsonDocumentOptions options = new() { MaxDepth = 256 };
        return JsonNode.Parse(json, documentOptions: options)
            ?? throw new InvalidDataException("No se pudo copiar un valor JSON.");
    }

    /// <summary>
    /// Clase de un valor a partir del nodo, no de como se parseó.
    /// </summary>
    /// <remarks>
    /// Un nodo armado a mano guarda <c>bool</c>, <c>decimal</c> o <c>string</c> como valor libre,
    /// mientras que el que viene de <c>JsonNode.Parse</c> guarda un
    /// <c>JsonElement</c>.
    /// </remarks>
    public static JsonValueKind GetValueKind(this JsonNode node)
    {
        switch (node)
        {
            case JsonObject:
                return JsonValueKind.Object;
            case JsonArray:
                return JsonValueKind.Array;
            case JsonValue value:
            {
                // A node from JsonNode.Parse wraps a JsonElement, whose ValueKind answers
                // directly.
                if (value.TryGetValue(out JsonElement element))
                    return element.ValueKind;

                // A string or char that was stored by hand reports as String.
                if (value.TryGetValue(out string? _) || value.TryGetValue(out char _))
                    return JsonValueKind.String;

                if (value.TryGetValue(out bool isTrue))
                    return isTrue ? JsonValueKind.True : JsonValueKind.False;

                // Every remaining hand-built value, such as an int, a decimal or a double, is
                // reported as Number.
                return JsonValueKind.Number;
            }
            default:
                return JsonValueKind.Undefined;
        }
    }

    /// <summary>
    /// Compara dos valores JSON dando igual su origen.
    /// </summary>
    /// <remarks>
    /// Los números se comparan como decimal porque <c>decimal</c> conserva
    /// todos los dígitos del texto: un <c>double</c> le pierde.
    /// </remarks>
    public static bool DeepEquals(JsonNode? left, JsonNode? right)
    {
        // Two nulls are equal; a single null never equals a node.
        if (left is null || right is null)
            return left is null && right is null;

        JsonValueKind kind = left.GetValueKind();
        // Kind is checked first so the casts below cannot fail. For example, a parsed 1 and a
        // hand-built 1 both report Number and go on to the decimal comparison.
        if (kind != right.GetValueKind())
            return false;

        switch (left)
        {
            case JsonObject l:
            {
                JsonObject r = (JsonObject)right;
                // Equal counts plus every left key being found on the right means both objects
                // have the same set of keys. Property order does not matter.
                if (l.Count != r.Count)
                    return false;
                foreach (KeyValuePair<string, JsonNode?> pair in l)
                    if (!r.TryGetPropertyValue(pair.Key, out JsonNode? other)
                        || !DeepEquals(pair.Value, other))
                        return false;
                return true;
            }
            case JsonArray l:
            {
                JsonArray r = (JsonArray)right;
                if (l.Count != r.Count)
                    return false;
                // Arrays are compared position by position, so order matters.
                for (int i = 0; i < l.Count; i++)
                    if (!DeepEquals(l[i], r[i]))
                        return false;
                return true;
            }
        }

        // Decimal equality ignores scale. For example, 1.0 and 1 are equal here even though their
        // JSON text differs. A number too large for decimal fails TryGetValue and falls through to
        // the text comparison.
        if (kind == JsonValueKind.Number
            && left.AsValue().TryGetValue(out decimal a)
            && right.AsValue().TryGetValue(out decimal b))
            return a == b;
        // A hand-built char reports as String too, so it is read as its one-character text.
        if (kind == JsonValueKind.String)
            return Text(left) == Text(right);
        // The leftovers are true, false and numbers that do not fit in a decimal. These must match
        // in their serialized form.
        return left.ToJsonString() == right.ToJsonString();

        static string Text(JsonNode node)
            => node.AsValue().TryGetValue(out char c) ? c.ToString() : node.GetValue<string>();
    }

    /// <summary>
    /// Lo que hace <c>ArgumentException.ThrowIfNullOrWhiteSpace</c> de .NET 8.
    /// </summary>
    public static void ThrowIfBlank(string? value, string name)
    {
        // Null raises ArgumentNullException, while empty or whitespace-only text raises
        // ArgumentException. Both name the parameter.
        if (value is null)
            throw new ArgumentNullException(name);
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("El valor no puede estar vacío.", name);
    }

    /// <summary>
    /// Letra o número de la <i>tabla ASCII</i>.
    /// </summary>
    public static bool IsAsciiLetterOrDigit(char c) =>
        c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');

    /// <summary>
    /// Tiempo que el reloj de alta resolución cuenta desde <paramref name="startingTimestamp" />.
    /// </summary>
    /// <remarks>
    /// Existe porque <c>Stopwatch.GetElapsedTime</c> llegó en .NET 7. Se calcula con
    /// <c>Stopwatch.GetTimestamp</c>, así sigue leyendo el mismo reloj.
    /// </remarks>
    public static TimeSpan ElapsedSince(long startingTimestamp) =>
        TimeSpan.FromSeconds(
            (Stopwatch.GetTimestamp() - startingTimestamp) / (double)Stopwatch.Frequency);

    /// <summary>
    /// El resumen SHA-256 de lo que se lee del flujo hasta agotarlo.
    /// </summary>
    public static byte[] Sha256(Stream stream)
    {
        using SHA256 hash = SHA256.Create();
        // ComputeHash reads from the stream's current position to its end. It neither rewinds the
        // stream nor disposes it.
        return hash.ComputeHash(stream);
    }
}
