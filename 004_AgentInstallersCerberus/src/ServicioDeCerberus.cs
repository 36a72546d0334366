using ControlPlane.Core.Security;

namespace Agent.Installers.Cerberus;

/// <summary>
/// Los cuatro servicios de Cerberus que sirven un certificado, y de cada uno cómo
/// empieza el TLS.
/// </summary>
public static class ServicioDeCerberus
{
    public const string FtpsExplicito = "ftps-explicito";
    public const string FtpsImplicito = "ftps-implicito";
    public const string Https         = "https";
    public const string Administracion = "administracion";

    public const int PuertoDelFtp = 21;

    /// <summary>
    /// Por dónde se empieza a hablar TLS: en el puerto o tras negociarlo.
    /// Vacío deja que mande el puerto: el del FTP negocia, los demás no.
    /// </summary>
    public static InicioDeTls InicioDelTls(string? servicio, int puerto)
    {
        var nombre = servicio?.Trim();

        // With no service named, port 21 negotiates TLS after connecting and every other port
        // starts TLS at once, e.g. 990 or 443 → implicit.
        if (string.IsNullOrEmpty(nombre))
            return puerto == PuertoDelFtp ? InicioDeTls.Negociado : InicioDeTls.Implicito;

        if (string.Equals(nombre, FtpsExplicito, StringComparison.OrdinalIgnoreCase))
            return InicioDeTls.Negociado;

        // Every listed service except explicit FTPS starts TLS on connect; names are matched
        // trimmed and case-insensitively.
        if (Todos.Contains(nombre, StringComparer.OrdinalIgnoreCase))
            return InicioDeTls.Implicito;

        // An unknown name fails rather than falling back to the port rule.
        throw new InvalidOperationException(
            $"«{nombre}» no es un servicio de Cerberus que sirva un certificado: " +
            $"los que hay son {string.Join(", ", Todos)}.");
    }

    public static IReadOnlyList<string> Todos { get; } = [FtpsExplicito, FtpsImplicito, Https, Administracion];
}
