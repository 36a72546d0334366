namespace ControlPlane.Core.Contracts;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Lo que se le exige al JSON de una cuenta de servicio de Google antes de guardarlo, y el correo de
/// la cuenta que se lee de él.
/// </summary>
public static class CuentaDeServicioDeGoogle
{
    /// <summary>
    /// Los únicos servidores de tokens de Google que se admiten en <c>token_uri</c>: el campo decide
    /// adónde se manda la firma, y no puede llevarla a otro lado.
    /// </summary>
    private static readonly HashSet<string> ServidoresDeTokens = new(StringComparer.Ordinal)
    {
        "https://oauth2.googleapis.com/token",
        "https://accounts.google.com/o/oauth2/token",
    };

    /// <summary>La forma de un correo de cuenta de servicio de Google: el de siempre y el default de cómputo.</summary>
    private static readonly Regex FormaDelCorreo = new(
        @"^([a-z][a-z0-9-]{4,28}[a-z0-9]@[a-z][a-z0-9-]{4,28}[a-z0-9]\.iam\.gserviceaccount\.com|[0-9]{1,20}-compute@developer\.gserviceaccount\.com)\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Por qué el JSON no puede guardarse como cuenta de servicio de Google: ilegible, sin objeto, con
    /// llaves repetidas, de otro tipo, sin correo o llave privada, o apuntando a otro servidor.
    /// </summary>
    /// <returns>El motivo del rechazo, o <c>null</c> si el JSON puede quedarse.</returns>
    /// <param name="json">Lo que se iba a guardar.</param>
    public static string? MotivoDelRechazo(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return "Falta el JSON de la cuenta de servicio de Google.";
        }

        JsonElement raiz;
        try
        {
            using var documento = JsonDocument.Parse(json);
            raiz = documento.RootElement.Clone();
        }
        catch (JsonException)
        {
            return "El JSON de la cuenta de servicio de Google no se puede leer.";
        }

        if (raiz.ValueKind is not JsonValueKind.Object)
        {
            return "El JSON de la cuenta de servicio de Google tiene que ser un objeto.";
        }

        // Keys are compared case-insensitively, so "type" and "Type" count as a repeat. A
        // duplicate key is rejected rather than letting one copy silently win.
        var llaves = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var propiedad in raiz.EnumerateObject())
        {
            if (!llaves.TryAdd(propiedad.Name, propiedad.Value))
            {
                return "El JSON de la cuenta de servicio de Google repite la llave «" + Acotar(propiedad.Name) + "».";
            }
        }

        // This lookup and the ones below are case-insensitive because of the dictionary comparer;
        // a value that is not a string reads as null.
        if (Texto(llaves, "type") != "service_account")
        {
            return "Orbit sólo acepta el JSON de una cuenta de servicio de Google (\"type\": \"service_account\"): "
                + "las credenciales de otro tipo, como las de federación de identidades, no se usan.";
        }

        if (string.IsNullOrWhiteSpace(Texto(llaves, "client_email")) || string.IsNullOrWhiteSpace(Texto(llaves, "private_key")))
        {
            return "Al JSON de la cuenta de servicio de Google le falta client_email o private_key.";
        }

        // Si el JSON nombra otro servidor de tokens u otro universo, no se acepta.
        if (llaves.ContainsKey("token_uri") && !ServidoresDeTokens.Contains(Texto(llaves, "token_uri") ?? ""))
        {
            return "El token_uri del JSON de la cuenta de servicio no es el de Google.";
        }

        // Likewise, universe_domain may be left out, but if present it must be exactly
        // "googleapis.com".
        if (llaves.ContainsKey("universe_domain") && Texto(llaves, "universe_domain") != "googleapis.com")
        {
            return "El universe_domain del JSON de la cuenta de servicio no es el de Google.";
        }

        return null;
    }

    /// <summary>
    /// El correo de la cuenta de servicio en un JSON que <see cref="MotivoDelRechazo"/> acepta.
    /// <c>null</c> si el JSON no se acepta o su <c>client_email</c> no tiene la forma de una cuenta de
    /// servicio.
    /// </summary>
    public static string? Correo(string? json)
    {
        if (MotivoDelRechazo(json) is not null)
        {
            return null;
        }

        // The JSON is parsed again here; it is already known to be valid and to have a string
        // client_email, so First cannot fail.
        using var documento = JsonDocument.Parse(json!);
        var propiedad = documento.RootElement.EnumerateObject()
            .First(p => string.Equals(p.Name, "client_email", StringComparison.OrdinalIgnoreCase));
        var correo = propiedad.Value.GetString();
        // Passing MotivoDelRechazo does not check the email's format; an email that does not match
        // FormaDelCorreo gives null here.
        return correo is not null && FormaDelCorreo.IsMatch(correo) ? correo : null;
    }

    private static string? Texto(Dictionary<string, JsonElement> llaves, string llave) =>
        llaves.TryGetValue(llave, out var valor) && valor.ValueKind is JsonValueKind.String
            ? valor.GetString()
            : null;

    /// <summary>
    /// Control characters are removed and the echoed key is capped at 40 characters.
    /// </summary>
    private static string Acotar(string llave) => new(llave.Where(c => !char.IsControl(c)).Take(40).ToArray());
}

/// <summary>Una credencial que no se acepta, con la frase que lo explica.</summary>
public sealed class CredencialNoAceptadaException(string frase) : Exception(frase)
{
}
