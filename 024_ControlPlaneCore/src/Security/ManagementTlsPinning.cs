using System.Collections.Concurrent;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Security;

/// <summary>
/// Las conexiones de gestión hablan TLS contra los aparatos. La
/// aplicación no confía en las CA del sistema: guarda un certificado
/// por destino. Esta clase construye los callbacks que validan contra
/// ese certificado.
///
/// Un destino sin certificado fijado todavía acepta cualquier
/// certificado, porque es el flujo para descubrirlo y registrarlo. La
/// omisión se avisa al operador (<see cref="WarnSink"/>) y la huella
/// presentada se guarda como observación del destino.
/// </summary>
public static class ManagementTlsPinning
{
    /// <summary>
    /// Keys are connection names and the byte value is never read. TryAdd works as a once-per-name
    /// latch for the warning, and it lasts for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Warned = new();

    /// <summary>
    /// Dónde van los avisos de omisión del fijado. Por defecto, stderr;
    /// el llamador puede sustituirlo para llevarlos a su log.
    /// </summary>
    public static Action<string> WarnSink { get; set; } =
        message => Console.Error.WriteLine(message);

    /// <summary>
    /// Por nombre de conexión, la última huella que el aparato presentó
    /// y la cadena no fue capaz de acreditar, para que
    /// <see cref="TokenDeConexionOk"/> pueda distinguir «sin aviso» de
    /// «aceptado sin poder acreditarlo». Es observación en memoria, no
    /// una confianza que persista en ningún lado.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Observadas = new();

    /// <summary>
    /// Un handler HTTP cuya validación del certificado es la de
    /// <see cref="BuildCallback"/>.
    /// </summary>
    public static HttpClientHandler CreateHandler(
        string? managementCertThumbprint, string connectionName)
        => new()
        {
            ServerCertificateCustomValidationCallback =
                BuildCallback(managementCertThumbprint, connectionName),
        };

    /// <summary>
    /// El desenlace del ensayo de conexión.
    /// </summary>
    /// <param name="connectionName">El nombre de la conexión ensayada.</param>
    /// <param name="pinConfigurado">La huella que la conexión tiene fijada.</param>
    /// <returns>
    /// Si la cadena no pudo acreditarse y no hay huella fijada, el token
    /// que lleva la huella observada; si no, «connection-ok».
    /// </returns>
    public static string TokenDeConexionOk(
        string connectionName, string pinConfigurado)
    {
        // Only an observation recorded by the unpinned path counts. Once a pin is configured, the
        // plain token is returned even if an older observation exists for this name.
        var observada = HuellaObservada(connectionName);
        if (observada is not null && string.IsNullOrWhiteSpace(pinConfigurado))
        {
            return ConnectionTestTokens
                .ConexionOkConCertificadoSinConfianza(observada);
        }
        return "connection-ok";
    }

    /// <summary>
    /// La huella que el aparato presentó en esta conexión cuando la
    /// cadena no se pudo acreditar, o null. Es hex de mayúsculas.
    /// </summary>
    public static string? HuellaObservada(string connectionName)
        => Observadas.TryGetValue(connectionName, out var h) ? h : null;

    /// <summary>
    /// Construye el callback de validación. Sin huella fijada, el
    /// callback acepta un certificado de confianza y también uno que no
    /// lo es (destinos todavía no registrados), pero en ese caso guarda
    /// su huella y avisa al operador una vez por conexión. Con huella,
    /// compara el SHA-256 del certificado presentado; un certificado
    /// distinto rechaza la conexión.
    /// </summary>
    /// <param name="managementCertThumbprint">
    /// Huella SHA-256 en hex (cualquier capitalización y separador; se
    /// normaliza antes de comparar), o null/vacía si todavía no hay
    /// certificado fijado.
    /// </param>
    /// <param name="connectionName">Nombre del destino, para el aviso.</param>
    public static Func<HttpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2?,
            System.Security.Cryptography.X509Certificates.X509Chain?, System.Net.Security.SslPolicyErrors, bool>
        BuildCallback(string? managementCertThumbprint, string connectionName)
    {
        // The thumbprint is normalized once, when the callback is built. A later change to the
        // stored pin needs a new callback or handler.
        var pinned = NormalizeThumbprint(managementCertThumbprint);
        return (_, cert, _, sslErrors) =>
        {
            if (pinned is not null)
            {
                // A pinned connection that presents no certificate is rejected.
                if (cert is null) return false;
                // This hashes the whole DER encoding and gives 64 uppercase hex characters, the
                // same form NormalizeThumbprint produces. For example, a pin written "ab:cd:…"
                // compares equal to "ABCD…".
                var observed = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(cert.RawData));
                // With a pin, chain errors are ignored and only the fingerprint decides.
                // FixedTimeEquals returns false on different lengths, so a pin with a missing or
                // extra digit never matches.
                return System.Security.Cryptography.CryptographicOperations
                    .FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(observed),
                        System.Text.Encoding.ASCII.GetBytes(pinned));
            }
            // When unpinned and the chain validates, the certificate is accepted with no record
            // and no warning.
            if (sslErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            if (cert is null) return false;
            var hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(cert.RawData));
            // This is overwritten on every untrusted handshake, so it holds the latest fingerprint
            // even after the warning has already gone out.
            Observadas[connectionName] = hash;
            // The warning fires once per connection name, even if the presented fingerprint
            // changes later.
            if (Warned.TryAdd(connectionName, 0))
            {
                WarnSink(
                    $"Conexión de gestión '{connectionName}': el certificado presentado NO es de confianza " +
                    $"({sslErrors}) y no hay huella fijada, así que se acepta para poder dar de alta el " +
                    $"aparato. Huella SHA-256 presentada: {hash}. Compará esa huella contra la consola del " +
                    $"aparato y fijala en el destino.");
            }
            // The certificate is accepted despite the policy errors; this is the registration
            // path.
            return true;
        };
    }

    /// <summary>
    /// La política del ensayo de conexión, que no acepta un certificado
    /// desconocido a ciegas. Con huella fijada, coincidir con ella es lo
    /// que cuenta. Sin huella, sólo pasa una cadena de confianza.
    /// </summary>
    /// <param name="alRechazar">
    /// Se llama con la huella del certificado cuando se rechaza, para
    /// que el operador pueda compararla contra la consola del aparato.
    /// </param>
    public static Func<HttpRequestMessage,
            System.Security.Cryptography.X509Certificates.X509Certificate2?,
            System.Security.Cryptography.X509Certificates.X509Chain?,
            System.Net.Security.SslPolicyErrors, bool>
        BuildCallbackSinArranque(
            string? managementCertThumbprint, Action<string> alRechazar)
    {
        var pinned = NormalizeThumbprint(managementCertThumbprint);
        return (_, cert, _, sslErrors) =>
        {
            // Unlike BuildCallback, a missing certificate fails in both modes, and nothing is
            // recorded in Observadas.
            if (cert is null) return false;
            var observed = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(cert.RawData));
            var ok = pinned is not null
                ? System.Security.Cryptography.CryptographicOperations
                    .FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(observed),
                        System.Text.Encoding.ASCII.GetBytes(pinned))
                : sslErrors == System.Net.Security.SslPolicyErrors.None;
            // The callback runs on every rejected handshake, not once per connection.
            if (!ok) alRechazar(observed);
            return ok;
        };
    }

    /// <summary>
    /// Deja sólo los dígitos hex de la huella, en mayúsculas; null si la
    /// huella es vacía o no tiene ninguno.
    /// </summary>
    public static string? NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint)) return null;
        // Every non-hex character is dropped, including separators like ':' or spaces, and also
        // letters beyond 'f'.
        var hex = new string(thumbprint.Where(Uri.IsHexDigit).ToArray());
        return hex.Length == 0 ? null : hex.ToUpperInvariant();
    }
}
