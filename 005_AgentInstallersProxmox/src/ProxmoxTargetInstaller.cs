using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Proxmox;

public sealed class ProxmoxTargetInstaller : ITargetInstaller, IConnectionTester, ITlsServedByManagedHost
{
    // El privilegio que el token necesita sobre el nodo para poder subir el certificado.
    private const string PrivilegioParaInstalar = "Sys.Modify";
    private IProxmoxClient _client; private IPluginVault _vault;
    public ProxmoxTargetInstaller(IProxmoxClient client, IPluginVault vault) { _client = client; _vault = vault; }
    public string TargetType => "Proxmox";
    // La dirección del servidor administrado: el host de la conexión guardada en la bóveda.
    public async Task<string> ManagedHostAddressAsync(TargetBinding binding, CancellationToken ct) =>
        ServidorAdministrado.Limpia((await ConnAsync(binding.SiteName, ct)).Host)!;
    private async Task<ProxmoxConnection> ConnAsync(string siteName, CancellationToken ct) =>
        ProxmoxConnection.FromVaultJson(await _vault.Lease.ReadAsync("proxmox-conn:" + siteName, ct));
    // El destino resuelto: con el nodo explícito o preguntándole al API cuál es el único. Varios nodos
    // sin destino son un error: no se sube el certificado a un nodo que nadie nombró.
    private async Task<ProxmoxConnection> DestinoAsync(TargetBinding b, CancellationToken ct)
    {
        // The binding's port overrides the stored one, and the node name stays as stored.
        var conn = (await ConnAsync(b.SiteName, ct)).EnElPuerto(b.Port);
        if (!string.IsNullOrWhiteSpace(conn.Node)) return conn;
        var nodes = await _client.ListNodesAsync(conn, ct);
        // A missing node is filled in only when exactly one exists. Zero or several nodes throw
        // below.
        if (nodes.Count == 1) return conn with { Node = nodes[0] };
        throw nodes.Count == 0
            ? new TargetOperationFailedException("proxmox-no-nodes", "El API de Proxmox contestó pero no listó ningún nodo. Revisá que el token tenga alcance sobre /nodes. No se tocó nada.")
            : new TargetOperationFailedException("proxmox-multiple-nodes",
                $"Este Proxmox tiene {nodes.Count} nodos ({string.Join(", ", nodes)}) y el destino no dice en cuál " +
                $"instalar. Poné el nombre del nodo en las opciones avanzadas del destino y reintentá. No se subió nada.");
    }
    // Registra si la instalación llegó a cambiar el destino, para saber qué decir en el rollback.
    private readonly CambiosDelDestino _cambios = new();
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // The change tracker is reset here for this binding, and InstallAsync records through it.
        // So BackupAsync must run before InstallAsync, or RollbackAsync will judge from a stale
        // state.
        _cambios.Empezar(b);
        // A falta de algo serializable que guardar, se deja la huella que servía al empezar:
        // es con la que el informe nombra qué hubo antes.
        var previa = await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // The backup holds only the thumbprint, which may be null if nothing was served. The final
        // false flag is passed as is.
        return new InstallBackup("proxmox:" + b.SiteName, previa, false);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, IReadOnlySet<string> sitiosAdoptados, CancellationToken ct)
    {
        var conn = await DestinoAsync(b, ct);
        // La llave se lee de la bóveda y el cuerpo se le pasa al cliente ya armado.
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        var cuerpo = ProxmoxPeticion.Cuerpo(material.CertificatePem, material.ChainPem, key);
        // The upload runs inside CambiarAsync so the tracker can mark the target as changed. A
        // failure in resolving the node or reading the key happens outside it and counts as no
        // change.
        await _cambios.CambiarAsync(b, () => _client.UploadCertificateAsync(conn, cuerpo, ct));
    }
    /// <summary>
    /// There is no reload step: the node's API takes effect on upload, and VerifyAsync checks what
    /// is actually served.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        // The served thumbprint is normalized before an ordinal, case-insensitive comparison, so
        // differences in format or letter case do not count as a mismatch.
        var served = ProxmoxPeticion.NormalizarHuella(await _client.GetServedThumbprintAsync(b.Hostname, b.Port, ct));
        // A null after normalizing means no certificate was seen on the endpoint. This is reported
        // apart from a thumbprint mismatch.
        if (served is null) return new VerifyResult(false, null, "tls-endpoint-no-certificate");
        var ok = string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : TlsProbeTokens.HuellaDistintaCon(served));
    }
    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // A failure before the upload gets a distinct exception, so the caller can tell that the
        // node was left as it was.
        if (_cambios.NoLlegoACambiar(b))
            throw new ElDestinoNoCambioException(
                $"La instalación en el nodo de '{b.Hostname}' falló antes de subir el certificado: el nodo sigue con el que tenía.");
        // Reached only when the upload may already have run. No earlier key is kept, so this
        // always fails and gives the previous thumbprint so it can be restored by hand.
        throw new TargetOperationFailedException("proxmox-no-automatic-rollback",
            $"El certificado quedó instalado en el nodo de '{b.Hostname}' y este destino no tiene rollback " +
            $"automático: el API de Proxmox no devuelve la llave privada del certificado anterior. La huella " +
            $"que servía antes era {backup.PreviousThumbprint ?? "(desconocida)"}.");
    }

    /// <summary>
    /// La prueba de conexión del destino: o el API de Proxmox es accesible y el token entra, o no.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        ProxmoxConnection conn;
        // A missing or unreadable connection record is reported apart from network or auth
        // failures. Cancellation is still rethrown.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "no-connection-record") { Causa = ex }; }

        try
        {
            await _client.TestConnectionAsync(conn, ct);
            // Con el nodo explícito, o con el único que lista el API, los privilegios se miran sobre
            // /nodes/<n>; si no se puede resolver un nodo, no se miran.
            var nodes = !string.IsNullOrWhiteSpace(conn.Node) ? null : await _client.ListNodesAsync(conn, ct);
            var node = !string.IsNullOrWhiteSpace(conn.Node) ? conn.Node
                : nodes is { Count: 1 } ? nodes[0] : null;
            var privilegios = node is null ? null : await _client.PrivilegiosDelTokenAsync(conn, "/nodes/" + node, ct);
            // A null privilege set means the privileges could not be checked, and that still
            // passes. Only a known set that lacks Sys.Modify fails.
            if (privilegios is not null && !privilegios.Contains(PrivilegioParaInstalar))
                return new ConnectionTestResult(false, "proxmox-permission-denied");
            // The success token carries the host and the pinned management certificate thumbprint.
            return new ConnectionTestResult(true, ManagementTlsPinning.TokenDeConexionOk("proxmox:" + conn.Host, conn.ManagementCertThumbprint));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, ConnectionTestTokens.Clasificar(ex)) { Causa = ex }; }
    }
}

/// <summary>
/// Cliente del API de Proxmox: el GET/POST va detrás de esta interfaz.
/// </summary>
public interface IProxmoxClient
{
    /// <summary>Sube el certificado al nodo con el cuerpo ya hecho y devuelve la respuesta intacta.</summary>
    Task<string> UploadCertificateAsync(ProxmoxConnection conn, IReadOnlyList<KeyValuePair<string, string>> cuerpo, CancellationToken ct);
    /// <summary>Los nodos del clúster por su nombre.</summary>
    Task<IReadOnlyList<string>> ListNodesAsync(ProxmoxConnection conn, CancellationToken ct);
    /// <summary>Prueba la conexión con el token de API.</summary>
    Task TestConnectionAsync(ProxmoxConnection conn, CancellationToken ct);
    /// <summary>Los privilegios del token sobre la ruta, null si Proxmox no los da.</summary>
    Task<IReadOnlySet<string>?> PrivilegiosDelTokenAsync(ProxmoxConnection conn, string ruta, CancellationToken ct);
    /// <summary>La huella del certificado que el host está sirviendo en el puerto, null si no hay.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
