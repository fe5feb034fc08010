using System.Text;

namespace CreditLock.Agent.Shared.Enrollment;

/// <summary>
/// Turns a typed install code into its canonical form.
/// </summary>
public static class EnrollmentCodeFormat
{
    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException(
                "Indique el codigo de instalacion de 24 caracteres generado en el panel Equipos.");
        }

        var builder = new StringBuilder(24);
        // Everything that is not a hex digit is dropped, so spaces, dashes and other letters are
        // ignored. For example, "abcd1234 ef56-7890 11223344" becomes
        // "ABCD1234-EF567890-11223344".
        foreach (var c in raw)
        {
            if (Uri.IsHexDigit(c))
            {
                builder.Append(char.ToUpperInvariant(c));
            }
        }

        // Exactly 24 hex digits must remain. Fewer or more is rejected, never padded or cut.
        if (builder.Length != 24)
        {
            throw new InvalidOperationException(
                "El codigo de instalacion debe tener 24 caracteres (formato XXXXXXXX-XXXXXXXX-XXXXXXXX), el mismo del panel Equipos. " +
                "No use el ID de equipo ni secretos del servidor.");
        }

        var normalized = builder.ToString();
        return $"{normalized[..8]}-{normalized.Substring(8, 8)}-{normalized.Substring(16, 8)}";
    }
}
