/*
 * Declares the calls the NetScaler installer makes against an appliance through NITRO. These cover
 * reading, uploading, creating, updating and linking sslcertkey objects, listing SSL vservers and
 * their bindings, binding a certkey, saving the configuration, deleting uploaded files and testing
 * the connection. Every call except GetServedThumbprintAsync takes the NetScalerConnection that
 * the installer reads from its vault.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.NetScaler;

public interface INetScalerNitroClient
{
    Task<NetScalerCertKey> GetCertKeyAsync(NetScalerConnection conn, string certKeyName, CancellationToken ct);

    Task<NetScalerFileRef> UploadCertAndKeyAsync(NetScalerConnection conn, string name, string certPem, string keyPem, CancellationToken ct);

    Task UpdateCertKeyAsync(NetScalerConnection conn, string certKeyName, NetScalerFileRef files,
        bool omitirComprobacionDeDominio, CancellationToken ct);

    /// <summary>Crea el sslcertkey del intermedio si no existe.</summary>
    Task EnsureCaCertKeyAsync(NetScalerConnection conn, string caCertKeyName, string caPem, CancellationToken ct);

    Task LinkAsync(NetScalerConnection conn, string certKeyName, string emisor, CancellationToken ct);
    Task UnlinkAsync(NetScalerConnection conn, string certKeyName, CancellationToken ct);

    Task<IReadOnlyList<NetScalerVServer>> ListarVServersAsync(NetScalerConnection conn, CancellationToken ct);

    Task<IReadOnlyList<NetScalerBinding>> AtadosAAsync(NetScalerConnection conn, string vserver, CancellationToken ct);
    Task CrearCertKeyAsync(NetScalerConnection conn, string certKeyName, NetScalerFileRef files, CancellationToken ct);
    Task AtarAsync(NetScalerConnection conn, string vserver, string certKeyName, CancellationToken ct);

    Task SaveConfigAsync(NetScalerConnection conn, CancellationToken ct);

    Task TryDeleteCertAndKeyFilesAsync(NetScalerConnection conn, NetScalerFileRef files, CancellationToken ct);
    /// <summary>
    /// Takes a host and port instead of a connection. The installer compares the result with an
    /// expected SHA-256 thumbprint, ignoring case, and treats null as a failed check.
    /// </summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);

    Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct);
}
