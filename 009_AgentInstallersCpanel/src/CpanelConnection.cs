using System.Collections.Generic;
using System.Linq;

namespace Agent.Installers.Cpanel;

/// <summary>
/// The cPanel/WHM JSON API connection read from the vault: host, user name, API token,
/// the pinned management-certificate thumbprint and the mode. The token is never
/// printed by <see cref="ToString"/>.
/// </summary>
/// <remarks>
/// The mode picks the API. Under WHM (the default) the API is the WHM JSON API on its
/// own port (2087); under a regular cPanel account it is the cPanel port (2083).
/// Any other mode is refused.
/// </remarks>
public sealed record CpanelConnection(
    string Host,
    string Username,
    string ApiToken,
    string? ManagementCertThumbprint = null,
    string? Mode = null)
{
    /// <summary>The WHM (root) mode, the default.</summary>
    public const string ModoWhm = "Whm";

    /// <summary>The cPanel account mode: ONE account, on the cPanel port.</summary>
    public const string ModoCuenta = "Cuenta";

    /// <summary>The default port of the account-level API (2083, HTTPS), WHM's is 2087 — so a
    /// real account connection never lands on the WHM endpoint by accident when the host
    /// names no port.</summary>
    public const int DefaultCuentaPort = 2083;

    /// <summary>The default port of the WHM API (2087, HTTPS).</summary>
    public const int DefaultApiPort = 2087;

    /// <summary>The accepted form of an account user name.</summary>
    public const string FormaDelUsuario = @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$";

    /// <summary>
    /// True when the connection talks to ONE account on the cPanel port. Any
    /// mode that is neither a valid WHM spelling nor an account spelling throws, so a
    /// future mode can never silently map to the account's (narrower) guarantees.
    /// </summary>
    public bool EsCuenta
    {
        get
        {
            // An empty or missing mode counts as WHM, so a vault entry written without a mode
            // keeps the WHM API and port.
            if (string.IsNullOrEmpty(Mode) || string.Equals(Mode, ModoWhm, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(Mode, ModoCuenta, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Throwing here rather than defaulting means ApiAuthority, Esquema and every caller
            // fail before any request is built for an unknown mode.
            throw new System.InvalidOperationException(
                "El modo de la conexión de cPanel no es WHM ni cuenta de cPanel; no se mandó nada.");
        }
    }

    /// <summary>The scheme name of the API: "cpanel" under an account, "whm" otherwise.</summary>
    public string Esquema => EsCuenta ? "cpanel" : "whm";

    /// <summary>The host-scoped pin name.</summary>
    public string PinningName => "cpanel:" + Host;

    /// <summary>
    /// The account's user name and token as one Authorization parameter, refused unless
    /// both have the shape of "user:token" (no spaces, no control characters), so the
    /// header cannot smuggle CR/LF.
    /// </summary>
    public string AuthorizationParameter
    {
        get
        {
            // The regex runs only after IsHeaderSafe has ruled out null and empty, so
            // Regex.IsMatch never sees a null user name.
            if (!IsHeaderSafe(Username) || !IsHeaderSafe(ApiToken) ||
                !System.Text.RegularExpressions.Regex.IsMatch(Username, FormaDelUsuario,
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                throw new System.InvalidOperationException(
                    "El usuario o el token de cPanel/WHM del destino están vacíos o no tienen la " +
                    "forma de un usuario y un token (sin espacios, «:» ni caracteres de control).");
            }

            // The token is not checked for ':', so only the user name's pattern keeps the first
            // ':' as the separator between user and token.
            return Username + ":" + ApiToken;
        }
    }

    /// <summary>The host and port of the destination API authority, refusing a
    /// host that carries paths, query, fragment or credentials.</summary>
    /// <returns>The DNS-safe host and its explicit or mode-default (WHM 2087, cPanel 2083) port.</returns>
    /// <exception cref="ControlPlane.Core.Contracts.TargetOperationFailedException">The host is not a host/host:port authority.</exception>
    public (string Host, int Port) ApiAuthority()
    {
        // A null host becomes empty and is refused below with the same error as any other
        // malformed host.
        var raw = Host?.Trim() ?? string.Empty;
        System.Uri? uri = null;
        if (raw.Length == 0 || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
            !System.Uri.TryCreate("https://" + raw, System.UriKind.Absolute, out uri) ||
            uri.UserInfo.Length > 0 || uri.PathAndQuery != "/" || uri.Fragment.Length > 0 ||
            uri.HostNameType is not (System.UriHostNameType.Dns or System.UriHostNameType.IPv4 or System.UriHostNameType.IPv6) ||
            raw.EndsWith('/'))
        {
            throw new ControlPlane.Core.Contracts.TargetOperationFailedException(
                "cpanel-invalid-management-host",
                "El host de WHM del destino tiene que ser host o host:puerto, sin ruta, consulta ni credenciales.",
                null);
        }

        // Uri reports the scheme default 443 when no port is written, so only a literal ":port"
        // suffix counts as explicit. "host:2087" keeps 2087, while a bare "host" gets 2087 or 2083
        // by mode.
        var explicito = raw.EndsWith(":" + uri!.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.Ordinal);
        return (uri.DnsSafeHost, explicito ? uri.Port : (EsCuenta ? DefaultCuentaPort : DefaultApiPort));
    }

    /// <summary>Prints the connection without its token.</summary>
    public override string ToString()
        => $"CpanelConnection {{ Host = {Host}, Username = {Username}, ManagementCertThumbprint = {ManagementCertThumbprint}, Mode = {Mode} }}";

    /// <summary>
    /// Case-insensitive names let vault JSON written as "host" or "apiToken" bind to the record's
    /// positional parameters.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Reads the vault's canonical connection (host, username, token, pin[, mode]).</summary>
    public static CpanelConnection FromVaultJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<CpanelConnection>(json, Options)
            ?? throw new System.InvalidOperationException("La conexión de cPanel del vault no se puede leer.");

    /// <summary>True when the value needs no padding before it can travel in the Authorization header.</summary>
    private static bool IsHeaderSafe(string? value)
        => !string.IsNullOrEmpty(value) && value.All(c => c is > ' ' and < (char)127);
}

/// <summary>
/// One virtual host as WHM's cPanel API sees it: the server name plus every domain
/// served.
/// </summary>
public sealed record CpanelVhost(string ServerName, System.Collections.Generic.IReadOnlyList<string> Domains)
{
    /// <summary>True when the domain is the server name or one of its listed aliases.</summary>
    public bool Serves(string domain)
        => string.Equals(ServerName, domain, System.StringComparison.OrdinalIgnoreCase)
           || Domains.Any(d => string.Equals(d, domain, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The certificate, key and optional CA bundle a virtual host serves with, as read
/// back from the post-install component query.
/// </summary>
public sealed record CpanelComponents(string ServerName, string Certificate, string Key, string? CaBundle)
{
    /// <summary>Prints only the server name, never the key material.</summary>
    public override string ToString() => "CpanelComponents { ServerName = " + ServerName + " }";
}
