using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.F5;

/// <summary>
/// Abstracción del cliente iControl REST de BIG-IP para el installer F5.
/// </summary>
public interface IF5IControlClient
{
    Task<IReadOnlyList<F5Profile>> ListClientSslProfilesAsync(F5Connection conn, CancellationToken ct);
    Task<IReadOnlyList<F5VirtualServer>> ListVirtualServersAsync(F5Connection conn, CancellationToken ct);

    /// <summary>Cadena cert/key del profile.</summary>
    Task<IReadOnlyList<F5CertKeyChainEntry>> GetProfileCertKeyChainAsync(F5Connection conn, string profile, CancellationToken ct);

    /// <summary>Tipo de llave del cert/key en F5, null si no se conoce. Ver <see cref="F5TipoDeLlave"/>.</summary>
    Task<F5TipoDeLlave?> GetCertKeyTypeAsync(F5Connection conn, string certName, CancellationToken ct);

    /// <summary>
    /// Returns the reference that the binding, profile-creation and delete calls take, so keep it
    /// to address the uploaded pair later.
    /// </summary>
    Task<F5CertKeyRef> UploadCertAndKeyAsync(F5Connection conn, string name, string certPem, string keyPem, string chainPem, CancellationToken ct);
    /// <summary>
    /// Takes a single cert/key pair; the overload below takes the whole chain as a list of entries.
    /// </summary>
    Task SetProfileCertKeyChainAsync(F5Connection conn, string profile, F5CertKeyRef certKey, CancellationToken ct);
    /// <summary>Reemplaza la cadena cert/key completa del profile por <paramref name="entradas"/>.</summary>
    Task SetProfileCertKeyChainAsync(F5Connection conn, string profile, IReadOnlyList<F5CertKeyChainEntry> entradas, CancellationToken ct);
    /// <summary>
    /// The profile is created already holding the given cert/key reference, so upload must come
    /// first.
    /// </summary>
    Task CreateProfileAsync(F5Connection conn, string profile, string serverName, F5CertKeyRef certKey, bool respaldoSni, CancellationToken ct);
    Task AttachProfileToVirtualAsync(F5Connection conn, string virtualServer, string profile, CancellationToken ct);
    /// <summary>
    /// Detaching and deleting are one call; this interface has no separate detach step.
    /// </summary>
    Task DetachAndDeleteProfileAsync(F5Connection conn, string profile, CancellationToken ct);
    Task<string> GetDeviceGroupAsync(F5Connection conn, CancellationToken ct);
    /// <summary>
    /// The device group name is a string of the kind GetDeviceGroupAsync returns.
    /// </summary>
    Task ConfigSyncAsync(F5Connection conn, string deviceGroup, CancellationToken ct);
    /// <summary>Borra el cert y la key indicados (best-effort, devuelve si se borraron).</summary>
    Task<bool> TryDeleteCertAndKeyAsync(F5Connection conn, F5CertKeyRef certKey, CancellationToken ct);
    /// <summary>True si hay algún objeto de certificado con el nombre indicado.</summary>
    Task<bool> ExisteObjetoDeCertificadoAsync(F5Connection conn, string certName, CancellationToken ct);
    /// <summary>Huella del certificado que sirve el endpoint <paramref name="host"/>:<paramref name="port"/>.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>Huella del certificado que sirve el endpoint <paramref name="host"/>:<paramref name="port"/> para el tipo de llave <paramref name="tipo"/>.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, F5TipoDeLlave tipo, CancellationToken ct);
    /// <summary>
    /// Returns no value, so a failed check can only surface through the task faulting or being
    /// cancelled.
    /// </summary>
    Task TestConnectionAsync(F5Connection conn, CancellationToken ct);
}
