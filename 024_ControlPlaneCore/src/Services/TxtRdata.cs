using System.Text;

namespace ControlPlane.Core.Services;

/// <summary>
/// RFC 1035 §3.3.14: a TXT RDATA is one or more <c>character-strings</c>, each a length octet
/// (max 255) followed by that many octets, and there is NO delimiter between one string and the
/// next. A value longer than 255 octets is therefore split into several adjacent strings, and
/// reading it back means joining them again.
/// </summary>
public static class TxtRdata
{
    /// <summary>
    /// Split uses this limit, and Encode puts each part in its own pair of quotes. Inside each part
    /// it escapes backslash first and quote second, so an inserted escape is never escaped again.
    /// </summary>
    public const int MaxStringLength = 255;

    /// <summary>Renders the rdata the provider wrote back into its visible value.</summary>
    public static string Decode(string rdata)
    {
        // A quoted presentation such as <c>"abc" "def"</c> is joined into abcdef. Anything that
        // does not start with a quote, or holds something other than whitespace outside a quote
        // pair, is returned as it is.
        var texto = rdata.Trim();
        // Input is trimmed first. An empty or unquoted value is returned as the trimmed text, with
        // no joining.
        if (texto.Length == 0 || texto[0] != '"') return texto;
        var total = new StringBuilder(texto.Length);
        var dentroDeComillas = false;
        for (var i = 0; i < texto.Length; i++)
        {
            var caracter = texto[i];
            // Quote characters only toggle the in-string state and are never copied.
            if (caracter == '"') { dentroDeComillas = !dentroDeComillas; continue; }
            // Outside a quote pair a TXT presentation holds separators, never octets.
            if (!dentroDeComillas && !char.IsWhiteSpace(caracter)) return texto;
            if (!dentroDeComillas) continue;
            // Only \" and \\ are unescaped. Any other backslash is copied literally, and a
            // trailing backslash stays in the output.
            if (caracter == '\\' && i + 1 < texto.Length && texto[i + 1] is '"' or '\\') total.Append(texto[++i]);
            else total.Append(caracter);
        }
        // For example, "abc" "def" decodes to abcdef, because the separating space is outside
        // quotes and is dropped.
        return total.ToString();
    }

    /// <summary>The presentation Orbit asks a provider to store for a consumer token.</summary>
    public static string Encode(string value)
        => string.Join(' ', Split(value)
            .Select(part => "\"" + part.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));

    /// <summary>
    /// Splits a token into character-strings of at most 255 octets. Everything that renders rdata
    /// has to agree on these boundaries or a decoder sees a different value than the one written.
    /// </summary>
    public static IReadOnlyList<string> Split(string value)
    {
        // A value of 255 characters or fewer, including an empty one, gives a single part.
        if (value.Length <= MaxStringLength) return [value];
        var partes = new List<string>();
        // Lengths are counted in UTF-16 chars. For example, a 600-character value splits into 255,
        // 255 and 90.
        for (var inicio = 0; inicio < value.Length; inicio += MaxStringLength)
            partes.Add(value.Substring(inicio, Math.Min(MaxStringLength, value.Length - inicio)));
        return partes;
    }
}
