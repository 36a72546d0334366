namespace Agent.Installers.Zimbra;

using ControlPlane.Core.Contracts;

using System.Text.Json;

/// <summary>
/// Cómo se conecta el agente al servidor de Zimbra, leído del vault.
/// </summary>
public sealed record ZimbraConexion : IConexionRemotaDelDestino
{
    /// <summary>Cómo se llega al servidor: siempre por SSH.</summary>
    public string ExecutionMode => "Ssh";

    /// <summary>El servidor al que se conecta por SSH.</summary>
    public required string ManagementHost { get; init; }

    /// <summary>
    /// Kept as a string and not required; when omitted after deserialization it is null.
    /// </summary>
    public string ManagementPort { get; init; }

    /// <summary>
    /// SshUsername is only used for the error message when id -un gives no answer; the account
    /// actually used is the one id reports.
    /// </summary>
    public required string SshUsername { get; init; }
    /// <summary>
    /// Required, so a vault record that has no host key fingerprint fails deserialization.
    /// </summary>
    public required string SshHostKeyFingerprint { get; init; }

    /// <summary>
    /// Password for the SSH user. It is not used as a su/sudo password: that only applies
    /// after the session already exists.
    /// </summary>
    public string? SshPassword { get; init; }

    /// <summary>Llave privada PEM para entrar por clave pública, si el destino no usa cuenta más contraseña.</summary>
    public string? SshPrivateKeyPem { get; init; }

    /// <summary>Frase de paso de <see cref="SshPrivateKeyPem"/> si la llave está cifrada.</summary>
    public string? SshPrivateKeyPassphrase { get; init; }

    /// <summary>Dónde quedó instalado Zimbra. En Linux es casi siempre /opt/zimbra.</summary>
    public string ZimbraHome { get; init; }

    /// <summary>La raíz donde este servidor quedó instalado, o <see cref="ZimbraComandos.RaizPorOmision"/> si no se capturó.</summary>
    public string RaizResuelta => ZimbraComandos.Raiz(ZimbraHome);

    /// <summary>Dominio que el operador capturó al aprovisionar el destino (usado al ejecutar sin pedirlo otra vez).</summary>
    public string? ZimbraDomain { get; init; }

    /// <summary>
    /// Blank or whitespace-only values become null, so callers check one case only; other values
    /// are trimmed.
    /// </summary>
    public string? DominioResuelto => string.IsNullOrWhiteSpace(ZimbraDomain) ? null : ZimbraDomain.Trim();

    /// <summary>
    /// Sin escalada pedida a la conexión: cómo bajar al usuario de Zimbra lo decide el propio instalador al abrirla.
    /// </summary>
    public string PrivilegeMode => "None";

    /// <summary>Deserializa el registro que el vault guardó para este sitio.</summary>
    public static ZimbraConexion FromVaultJson(string json)
        => JsonSerializer.Deserialize<ZimbraConexion>(json, Opciones)
           ?? throw new InvalidOperationException("Conexión Zimbra inválida en el vault.");

    /// <summary>
    /// Property names match regardless of case, so vault JSON in camelCase fills these PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true };
}
