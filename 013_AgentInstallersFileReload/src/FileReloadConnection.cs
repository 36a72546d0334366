using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FileReload;

/// <summary>
/// La conexión de un destino Apache, Nginx o HAProxy tal como se guarda en el vault: dónde van el
/// certificado y la llave (vacías: las elige Orbit), qué recarga y valida el producto, si se crea el
/// endpoint, y cómo se llega al servidor (local, SSH, WinRM o un contenedor de Docker).
/// </summary>
public sealed record FileReloadConnection : IConexionRemotaDelDestino
{
    /// <summary>El servicio de Windows de Apache cuando la conexión no dice otro.</summary>
    public const string ServicioDeApachePorOmision = "Apache2.4";

    private static readonly JsonSerializerOptions Lectura = new() { PropertyNameCaseInsensitive = true };

    public string? CertPath { get; init; }
    public string KeyPath { get; init; } = string.Empty;
    public string? ChainPath { get; init; }
    public string? CertDirectory { get; init; }
    public string? KeyDirectory { get; init; }

    public string ReloadCommand { get; init; } = string.Empty;
    public string? ConfigTestCommand { get; init; }

    /// <summary>El archivo de configuración de HAProxy; vacío: <c>/etc/haproxy/haproxy.cfg</c>.</summary>
    public string? ConfigPath { get; init; }

    /// <summary><c>"true"</c> pide crear el endpoint TLS si no existe.</summary>
    public string? ProvisionEndpoint { get; init; }

    public bool ShouldProvisionEndpoint =>
        string.Equals(ProvisionEndpoint?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sin ruta del certificado, el nombre y el lugar de los archivos los elige Orbit.</summary>
    public bool UsesCanonicalPaths => string.IsNullOrWhiteSpace(CertPath);

    /// <summary>El contenedor de Docker donde corre el producto, si corre en uno.</summary>
    public string? Container { get; init; }
    public string? Contenedor => string.IsNullOrWhiteSpace(Container) ? null : Container.Trim();

    /// <summary>Apache sobre Windows: el directorio de Apache (de ahí sale <c>bin\httpd.exe</c>).</summary>
    public string? ApacheDirectory { get; init; }
    public string? DirectorioDeApache => string.IsNullOrWhiteSpace(ApacheDirectory) ? null : ApacheDirectory.Trim();

    /// <summary>Apache sobre Windows: el servicio que se reinicia para recargar.</summary>
    public string? ApacheService { get; init; }
    public string ServicioDeApache => string.IsNullOrWhiteSpace(ApacheService) ? ServicioDeApachePorOmision : ApacheService.Trim();

    public string? ExecutionMode { get; init; }
    public string? ManagementHost { get; init; }
    public string? ManagementPort { get; init; }
    public string? SshUsername { get; init; }
    public string? SshHostKeyFingerprint { get; init; }
    public string? PrivilegeMode { get; init; }
    public string? SshPassword { get; init; }
    public string? SshPrivateKeyPem { get; init; }
    public string? SshPrivateKeyPassphrase { get; init; }
    public string? WinRmUsername { get; init; }
    public string? WinRmPassword { get; init; }
    public string? WinRmCertificateThumbprint { get; init; }

    public ModoDeEjecucion ResolvedExecutionMode => ConexionRemotaDelDestino.ResolverModoDeEjecucion(this);

    public RemoteEndpoint ToRemoteEndpoint() => ConexionRemotaDelDestino.AEndpointRemoto(this);

    public WsManEndpoint ToWsManEndpoint() => ConexionRemotaDelDestino.AEndpointWsMan(this);

    /// <summary>Los nombres de las propiedades se leen sin distinguir mayúsculas.</summary>
    public static FileReloadConnection FromVaultJson(string json)
        => JsonSerializer.Deserialize<FileReloadConnection>(json, Lectura)
           ?? throw new InvalidOperationException("La conexión guardada está vacía.");
}

/// <summary>De dónde lee el instalador la conexión de un destino.</summary>
public static class FileReloadConnectionSource
{
    /// <summary>
    /// La conexión guardada bajo <c>&lt;tipo&gt;-conn:&lt;sitio&gt;</c> (p. ej. <c>nginx-conn:shop</c>), con la
    /// ubicación del sitio encima y comprobada para WinRM antes de tocar nada.
    /// </summary>
    public static async Task<FileReloadConnection> ReadAsync(
        IPluginVault vault, string targetType, TargetBinding binding, CancellationToken ct)
    {
        var json = await vault.Lease.ReadAsync($"{targetType.ToLowerInvariant()}-conn:{binding.SiteName}", ct);
        var conn = FileReloadConnection.FromVaultJson(UbicacionDelSitio.ConLaDelSitio(json, binding));
        ConexionPorWinRm.Exigir(conn, targetType);
        return conn;
    }
}
