/*
 * Reduces text to lowercase letters and digits with accents removed and single spaces between
 * words. Matches and IsActive both go through Normalize, so query and text are reduced the same
 * way before they are compared.
 */
#nullable enable annotations

using System.Globalization;
using System.Text;

namespace ZallaNor.ArcGISPro.Services;

/// <summary>
/// Normalización para comparar texto sin acentos, mayúsculas ni puntuación:
/// lo que el usuario escribe y los encabezados, códigos o valores del servidor.
/// </summary>
public static class SearchText
{
    /// <summary>
    /// Texto en minúsculas, sin acentos y con espacios simples.
    /// </summary>
    public static string Normalize(string? text)
    {
        // Null and empty text both give "".
        if (string.IsNullOrEmpty(text)) return "";

        // Separa las letras de los acentos y descarta los acentos.
        string decomposed = text.Normalize(NormalizationForm.FormD);
        StringBuilder builder = new(decomposed.Length);
        bool space = true; // también recorta un espacio inicial
        foreach (char ch in decomposed)
        {
            // After FormD decomposition, accents are separate non-spacing marks and are dropped,
            // so "Ñandú" becomes "nandu".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            // Any run of other characters collapses into one space. For example, "  Río-Negro!! "
            // gives "rio negro": the leading spaces are skipped, "-" becomes a space, and only the
            // first "!" adds one.
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch)); //!< Esta funcion convierte a minúsculas cualquier letra que tenga mayúscula y luego se la agrega a dicho string generado. 
                space = false;
            }
            else if (!space)
            {
                builder.Append(' ');
                space = true;
            }
        }
        // TrimEnd drops the single space left after trailing punctuation.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Verdadero cuando cada palabra de la búsqueda aparece, en cualquier
    /// orden y como parte de una palabra cualquiera del texto.
    /// </summary>
    public static bool Matches(string? text, string? query)
    {
        // Each query word only needs to appear as a substring, so "neg rio" matches "Río Negro".
        string[] words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true; // La búsqueda va vacía: Todo encuadra.

        string normalized = Normalize(text);
        foreach (string word in words)
            if (!normalized.Contains(word, StringComparison.Ordinal))
                return false;
        return true;
    }

    /// <summary>
    /// Verdadero si después de quitar los espacios hay algo que buscar.
    /// </summary>
    public static bool IsActive(string? query) => Normalize(query).Length > 0;
}
