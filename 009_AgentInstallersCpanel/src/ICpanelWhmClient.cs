using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Cpanel;

/// <summary>
/// Cliente de cPanel/WHM del agente.
/// </summary>
public interface ICpanelWhmClient
{
    /// <summary>
    /// Versión de WHM — smoke test de auth/URL.
    /// </summary>
    Task<string> GetVersionAsync(CpanelConnection connection, CancellationToken ct);

    /// <summary>
    /// Lista los vhosts SSL.
    /// </summary>
    Task<IReadOnlyList<CpanelVhost>> ListSslVhostsAsync(CpanelConnection connection, CancellationToken ct);

    /// <summary>
    /// Como <see cref="ListSslVhostsAsync"/> pero sin lanzar si la lista no está disponible.
    /// </summary>
    Task<IReadOnlyList<CpanelVhost>> TryListSslVhostsAsync(CpanelConnection connection, CancellationToken ct);

    /// <summary>
    /// Nombres de dominio (principal + alias) que el vhost sirve.
    /// </summary>
    Task<IReadOnlyList<string>> NombresDelVhostAsync(CpanelConnection connection, string domain, CancellationToken ct);

    /// <summary>
    /// Componentes de un vhost.
    /// </summary>
    Task<CpanelComponents> GetComponentsAsync(CpanelConnection connection, string serverName, CancellationToken ct);

    /// <summary>
    /// Instala el componente pasando <paramref name="body"/> tal cual.
    /// </summary>
    Task InstallAsync(CpanelConnection connection, IReadOnlyList<KeyValuePair<string, string>> body, CancellationToken ct);

    /// <summary>
    /// Borra un vhost SSL.
    /// </summary>
    Task DeleteSslVhostAsync(CpanelConnection connection, string host, CancellationToken ct);

    /// <summary>
    /// Huella del cert que el servidor sirve para <paramref name="domain"/> en <paramref name="port"/>.
    /// </summary>
    Task<string> GetServedThumbprintAsync(CpanelConnection connection, string domain, int port, CancellationToken ct);

    /// <summary>
    /// <c>true</c> si <paramref name="domain"/> está excluido de AutoSSL, <c>false</c> si está
    /// incluido, <c>null</c> si no se pudo determinar.
    /// </summary>
    Task<bool?> AutoSslExcluidoAsync(CpanelConnection connection, string domain, CancellationToken ct);

    /// <summary>
    /// Huella del cert instalado para <paramref name="serverName"/>.
    /// </summary>
    Task<string> GetInstalledThumbprintAsync(CpanelConnection connection, string serverName, CancellationToken ct);

    /// <summary>
    /// Excluye el dominio de AutoSSL.
    /// </summary>
    Task ExcluirDeAutoSslAsync(CpanelConnection connection, string domain, CancellationToken ct);

    /// <summary>
    /// Reincluye el dominio en AutoSSL.
    /// </summary>
    Task IncluirEnAutoSslAsync(CpanelConnection connection, string domain, CancellationToken ct);
}
