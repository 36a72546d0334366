using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Plugins;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Lo que Tomcat necesita: dónde está el keystore, su contraseña, la
/// orden que recarga el certificado y cómo se llega al destino (local,
/// SSH o WinRM).
/// </summary>
public sealed record TomcatConnection(
    string? KeystorePath,
    string? KeystorePassword,
    string? ReloadCommand)
    : IConexionRemotaDelDestino
{
    /// <summary>
    /// EL DIRECTORIO CANÓNICO de los keystores.
    /// </summary>
    public const string DirectorioCanonico = "/etc/orbit/keystores";

    /// <summary>
    /// EL ALIAS QUE SE INSTALA SI NO SE PIDIÓ OTRO.
    /// </summary>
    public const string AliasPorOmision = "tomcat";

    /// <summary>
    /// These replace the record's synthesized properties and start from the constructor arguments
    /// of the same name.
    /// </summary>
    public string? KeystorePath { get; init; } = KeystorePath;
    public string? KeystorePassword { get; init; } = KeystorePassword;
    public string? ReloadCommand { get; init; } = ReloadCommand;

    /// <summary>La ruta del keystore pedida, o la canónica del sitio si está vacía.</summary>
    public string RutaDelKeystore(string siteName) => string.IsNullOrWhiteSpace(KeystorePath) ? RutasDelSitio.KeystoreCanonicoDeTomcat(siteName) : KeystorePath;

    public string? ExecutionMode  { get; init; }
    public string? ManagementHost { get; init; }
    public string? ManagementPort { get; init; }
    public string? SshUsername           { get; init; }
    public string? SshHostKeyFingerprint { get; init; }
    public string? PrivilegeMode         { get; init; }
    public string? SshPassword           { get; init; }
    public string? SshPrivateKeyPem        { get; init; }
    public string? SshPrivateKeyPassphrase { get; init; }
    public string? WinRmUsername              { get; init; }
    public string? WinRmPassword              { get; init; }
    public string? WinRmCertificateThumbprint { get; init; }

    /// <summary>
    /// El alias bajo el que el certificado se instala en el keystore:
    /// vacío = «<see cref="AliasPorOmision"/>».
    /// </summary>
    public string? KeyAlias { get; init; }

    /// <summary>
    /// EL CONTENEDOR DOCKER donde se ejecuta, si lo hay.
    /// </summary>
    public string? Container { get; init; }
    /// <summary>El nombre del contenedor, o nulo si está vacío.</summary>
    public string? Contenedor => string.IsNullOrWhiteSpace(Container) ? null : Container.Trim();
    /// <summary>El alias pedido; si no, «<see cref="AliasPorOmision"/>».</summary>
    public string ResolvedKeyAlias
    {
        get
        {
            // Surrounding spaces are dropped, so " web " becomes "web". Null, empty or
            // all-whitespace falls back to the default alias.
            if (!string.IsNullOrWhiteSpace(KeyAlias)) return KeyAlias.Trim();
            return AliasPorOmision;
        }
    }
    /// <summary>
    /// El modo de ejecución resuelto a partir de esta conexión.
    /// </summary>
    public ModoDeEjecucion ResolvedExecutionMode
        => ControlPlane.Core.Contracts.ConexionRemotaDelDestino.ResolverModoDeEjecucion(this);

    /// <summary>
    /// Property names match regardless of case, so "keystorepath" fills KeystorePath. The ! only
    /// silences the compiler: a JSON document that is just null still returns null.
    /// </summary>
    public static TomcatConnection FromVaultJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<TomcatConnection>(
               json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
}
