using System.Text.Json;

namespace Agent.Installers.Plesk;

/// <summary>
/// Los datos para entrar a la API de un servidor Plesk del destino, tal como se guardan en el vault
/// del agente con el nombre <c>plesk-conn:&lt;sitio&gt;</c>: el host y, o bien usuario y contraseña
/// del panel, o bien la clave secreta de la API.
///
/// <para><c>ToString</c> no muestra ni la contraseña ni la clave secreta.</para>
/// </summary>
/// <param name="Host">Dominio o IP del servidor donde corre Plesk, con puerto opcional.</param>
/// <param name="Username">Usuario del panel; va junto a <paramref name="Password"/>.</param>
/// <param name="Password">Contraseña del usuario.</param>
/// <param name="SecretKey">Clave secreta de la API de Plesk; si está, se usa en lugar de <paramref name="Username"/>/<paramref name="Password"/>.</param>
/// <param name="ManagementCertThumbprint">Huella del certificado del panel del servidor.</param>
/// <param name="PleskDomain">Nombre de un dominio del panel asociado a esta conexión.</param>
public sealed record PleskConnection(
    string Host,
    string? Username = null,
    string? Password = null,
    string? SecretKey = null,
    string? ManagementCertThumbprint = null,
    string? PleskDomain = null)
{
    /// <summary>
    /// El puerto de la API del panel cuando <see cref="Host"/> no lleva uno.
    /// </summary>
    public const int DefaultApiPort = 8443;

    /// <summary>
    /// El nombre con el que se fija el certificado de este servidor.
    /// </summary>
    public string PinningName => $"plesk:{Host}";

    /// <summary>
    /// La autoridad de la API del panel (host y puerto). Si <see cref="Host"/> trae puerto, se respeta;
    /// si no, se aplica <see cref="DefaultApiPort"/>.
    /// </summary>
    /// <exception cref="ControlPlane.Core.Contracts.TargetOperationFailedException"><see cref="Host"/> no es un host válido (vacío, con espacios o caracteres de control, credenciales, ruta, consulta o fragmento).</exception>
    public (string Host, int Port) ApiAuthority()
    {
        // A null Host becomes empty here, so it fails the check below instead of throwing a
        // NullReferenceException.
        string linea = Host?.Trim() ?? string.Empty;
        if (linea.Length == 0 || linea.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
            !Uri.TryCreate("https://" + linea, UriKind.Absolute, out Uri? authority) ||
            authority.UserInfo.Length > 0 || authority.PathAndQuery != "/" || authority.Fragment.Length > 0 ||
            authority.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6) ||
            linea.EndsWith('/'))
        {
            throw new ControlPlane.Core.Contracts.TargetOperationFailedException(
                "plesk-invalid-management-host",
                "El servidor de Plesk del destino tiene que ser host o host:puerto, sin ruta, consulta ni credenciales.");
        }

        // Examples: "panel.example.com" gives port 8443, "panel.example.com:9000" gives 9000,
        // "[::1]:9000" gives 9000, and "[::1]" gives 8443 because its last colon comes before the
        // bracket.
        int last = linea.LastIndexOf(':');
        // Dentro de un literal IPv6 hay varios dos puntos que no indican puerto; sólo los que siguen al corchete final sí.
        var hasPort = last > linea.LastIndexOf(']') && (linea.StartsWith('[') || linea.IndexOf(':') == last);
        // DnsSafeHost drops the brackets from IPv6 literals. Authority.Port is used only when a
        // port was written, because otherwise Uri would report 443 from the https scheme.
        return (authority.DnsSafeHost, hasPort ? authority.Port : DefaultApiPort);
    }

    /// <summary>
    /// Las cabeceras de autenticación contra el panel Plesk: la clave de la API o, si no la hay,
    /// el usuario y la contraseña. Se prefiere la clave cuando están ambas.
    /// </summary>
    /// <exception cref="InvalidOperationException">No hay credencial, o alguna tiene un valor que no va en una cabecera (caracteres fuera del ASCII imprimible o espacios en los bordes).</exception>
    public IReadOnlyList<KeyValuePair<string, string>> Cabeceras()
    {
        // An empty key counts as absent, so the code falls back to user and password.
        if (!string.IsNullOrEmpty(SecretKey))
        {
            // A key that is present but unusable throws here. The code does not quietly fall back
            // to user and password.
            if (!EsSegura(SecretKey))
            {
                throw new InvalidOperationException("La clave secreta de Plesk del destino tiene caracteres que no van en una cabecera; no se mandó nada.");
            }
            return new[] { new KeyValuePair<string, string>("KEY", SecretKey) };
        }

        // EsSegura also rejects null and empty values, so a missing username or password ends up
        // here too.
        if (!EsSegura(Username) || !EsSegura(Password))
        {
            throw new InvalidOperationException("Falta el usuario o la contraseña de Plesk del destino (o la clave secreta), o tienen caracteres que no van en una cabecera; no se mandó nada.");
        }
        // Both values passed EsSegura, so neither is null at this point.
        return new[]
        {
            new KeyValuePair<string, string>("HTTP_AUTH_LOGIN", Username!),
            new KeyValuePair<string, string>("HTTP_AUTH_PASSWD", Password!)
        };
    }

    // Sólo ASCII imprimible y sin espacios en los bordes.
    private static bool EsSegura(string? valor) => !string.IsNullOrEmpty(valor) && valor.All(c => c >= 32 && c <= 126) && valor.Trim().Length == valor.Length;

    // Sin la contraseña ni la clave secreta.
    public override string ToString() =>
        $"PleskConnection {{ Host = {Host}, Username = {Username}, ManagementCertThumbprint = {ManagementCertThumbprint}, PleskDomain = {PleskDomain} }}";

    /// <summary>
    /// Reconstruye la conexión a partir del JSON guardado en el vault del agente
    /// (los nombres de propiedad no distinguen mayúsculas).
    /// </summary>
    public static PleskConnection FromVaultJson(string json)
        => JsonSerializer.Deserialize<PleskConnection>(json, Opciones) ?? throw new InvalidOperationException("La conexión de Plesk del vault no se puede leer.");

    /// <summary>
    /// One shared options instance is reused across calls. Case-insensitive matching lets stored
    /// JSON use any casing for property names.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true };
}
