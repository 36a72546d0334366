using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;

namespace Agent.Installers.PaloAlto;

/// <summary>
/// Estado de un job de la API de PAN-OS. PAN-OS no usa códigos numéricos sino estados:
/// FIN (terminado) indica que el job acabó. El resultado final es OK o FAIL.
/// </summary>
public sealed record PanOsJob(string Estado, string Resultado)
{
    /// <summary>
    /// Matching on "FIN" ignores case, so "fin" also counts as finished; a null or any other state
    /// means the job is still pending.
    /// </summary>
    public bool Termino => string.Equals(Estado, "FIN", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A finished job with a null result counts as success; any result other than OK, in any case,
    /// is a failure.
    /// </summary>
    public bool SalioBien => Termino && (Resultado is null || string.Equals(Resultado, "OK", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Datos de conexión al firewall PAN-OS por la API XML. <c>Host</c> es la dirección de administración.
/// <c>ManagementCertThumbprint</c> es la huella esperada del certificado de administración.
/// </summary>
public sealed record PaloAltoConnection(
    string Host,
    string ApiKey,
    string? Vsys = null,
    string? SslTlsProfile = null,
    string? ManagementCertThumbprint = null);
