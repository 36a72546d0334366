using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.Cisco;

/// <summary>
/// Operaciones de certificados sobre el CLI de un IOS.
/// </summary>
public interface ICiscoIosCliClient
{
    /// <summary>
    /// True when the named trustpoint is present on the IOS.
    /// </summary>
    Task<bool> TrustpointExistsAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>Los trustpoints del IOS.</summary>
    Task<IReadOnlyList<string>> TrustpointsAsync(CiscoIosConnection conn, CancellationToken ct);
    /// <summary>
    /// Authenticates the CA certificate given in pem under the trustpoint.
    /// </summary>
    Task AutenticarCaAsync(CiscoIosConnection conn, string trustpoint, string pem, CancellationToken ct);
    /// <summary>
    /// pkcs12Base64 is the whole bundle as one string. A bundle whose paste goes over
    /// CiscoPegado.TopeDelPegadoEnIos does not fit in one IOS buffer.
    /// </summary>
    Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64, string passphrase, bool reemplazarLlaves, CancellationToken ct);
    /// <summary>
    /// Removes the named trustpoint from the IOS.
    /// </summary>
    Task BorrarTrustpointAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>Las huellas con las que ESTE trustpoint responde.</summary>
    Task<IReadOnlyList<string>> HuellasDelTrustpointAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct);
    /// <summary>
    /// Saves the device configuration so the changes last beyond the running session.
    /// </summary>
    Task SaveConfigAsync(CiscoIosConnection conn, CancellationToken ct);

    /// <summary>El trustpoint que usa el servidor HTTPS del IOS.</summary>
    Task<string?> TrustpointHttpsAsync(CiscoIosConnection conn, CancellationToken ct);

    /// <summary>Asocia el trustpoint al servidor HTTPS del IOS.</summary>
    Task AsociarHttpsAsync(CiscoIosConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>Huella del certificado que sirve el endpoint.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);

    /// <summary>Valida que se puede entrar al equipo.</summary>
    Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct);
}

/// <summary>
/// Operaciones de certificados sobre un Cisco por SSH.
/// </summary>
public interface ICiscoSshClient
{
    /// <summary>
    /// True when the named trustpoint is present on the device.
    /// </summary>
    Task<bool> TrustpointExistsAsync(CiscoConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>Los trustpoints del equipo.</summary>
    Task<IReadOnlyList<string>> TrustpointsAsync(CiscoConnection conn, CancellationToken ct);
    /// <summary>
    /// Authenticates the CA certificate given in pem under the trustpoint.
    /// </summary>
    Task AutenticarCaAsync(CiscoConnection conn, string trustpoint, string pem, CancellationToken ct);
    /// <summary>
    /// pkcs12Base64 is the whole bundle as one string, and passphrase is the one it was sealed
    /// with.
    /// </summary>
    Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64, string passphrase, bool reemplazarLlaves, CancellationToken ct);
    /// <summary>
    /// Removes the named trustpoint from the device.
    /// </summary>
    Task BorrarTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>Borra el par de llaves; <c>false</c> si no tiene.</summary>
    Task<bool> BorrarLlavesAsync(CiscoConnection conn, string nombre, CancellationToken ct);

    /// <summary>Las huellas con las que ESTE trustpoint responde.</summary>
    Task<IReadOnlyList<string>> HuellasDelTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct);
    /// <summary>
    /// Saves the device configuration so the changes last beyond the running session.
    /// </summary>
    Task SaveConfigAsync(CiscoConnection conn, CancellationToken ct);

    /// <summary>Las interfaces nombradas — lo que se le ofrece al operador para asociar.</summary>
    Task<IReadOnlyList<string>> ListarInterfacesAsync(CiscoConnection conn, CancellationToken ct);

    /// <summary>Las asociaciones que ya hay.</summary>
    Task<IReadOnlyList<(string Trustpoint, string Interfaz)>> AsociacionesAsync(CiscoConnection conn, CancellationToken ct);
    /// <summary>
    /// Creates an empty trustpoint that a later import or binding can use.
    /// </summary>
    Task CrearTrustpointAsync(CiscoConnection conn, string trustpoint, CancellationToken ct);

    /// <summary>
    /// Binds the trustpoint to one of the names returned by ListarInterfacesAsync.
    /// </summary>
    Task AsociarAsync(CiscoConnection conn, string trustpoint, string interfaz, CancellationToken ct);

    /// <summary>Huella del certificado que sirve el endpoint.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);

    /// <summary>Valida que se puede entrar al equipo.</summary>
    Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct);
}
