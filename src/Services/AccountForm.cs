/*
 * Checks sign-up fields in a fixed order: name, organization, e-mail, then password. It returns
 * the Spanish message of the first rule that fails, or null when all pass. A blank organization
 * falls back to the trimmed name.
 */
using System;
using System.Linq;

namespace ZallaNor.ArcGISPro.Services;

public static class AccountForm
{
    /// <summary>
    /// Validates account form fields. Returns null when everything is ok,
    /// otherwise a short message for the user.
    /// </summary>
    public static string? Problem(string displayName, string? organizationName, string? email, string? password)
    {
        var name = (displayName ?? "").Trim();
        if (name.Length < 2) return "Escribe tu nombre (al menos 2 letras).";
        if (name.Length > 120) return "El nombre es demasiado largo (máximo 120 caracteres).";

        // An organization that is null or whitespace becomes the name, which already passed the 2
        // to 120 check, so the organization checks only reject a supplied value. For example, "  "
        // with name "Ana" yields "Ana".
        var org = OrganizationOrName(name, organizationName);
        if (org.Length < 2) return "El nombre de la organización necesita al menos 2 letras.";
        if (org.Length > 160) return "El nombre de la organización es demasiado largo (máximo 160 caracteres).";

        if (!LooksLikeEmail(email)) return "Escribe un correo válido, por ejemplo nombre@correo.com.";

        var pass = password ?? "";
        if (pass.Length < 12) return "La contraseña necesita al menos 12 caracteres.";
        if (pass.Length > 128) return "La contraseña es demasiado larga (máximo 128 caracteres).";
        // Only ASCII letters and digits count, so "ÁÉÍÓÚáéíóú12" is rejected because it has no a–z
        // or A–Z letter. The password is not trimmed before its length is checked.
        if (!pass.Any(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) || !pass.Any(c => c >= '0' && c <= '9')) return "La contraseña debe llevar letras y números.";

        return null;
    }

    public static string OrganizationOrName(string displayName, string? organizationName)
    {
        if (!string.IsNullOrWhiteSpace(organizationName)) return organizationName.Trim();
        return displayName.Trim();
    }

    public static bool LooksLikeEmail(string? email)
    {
        var e = (email ?? "").Trim();
        if (e.Length < 6 || e.Length > 254) return false;
        if (e.Any(char.IsWhiteSpace)) return false;
        var at = e.IndexOf('@');
        // Requires exactly one '@', and at least one character before it.
        if (at < 1 || at != e.LastIndexOf('@')) return false;
        var domain = e[(at + 1)..];
        var dot = domain.LastIndexOf('.');
        return dot > 0 && dot < domain.Length - 2 && !domain.Contains("..");
    }
}
