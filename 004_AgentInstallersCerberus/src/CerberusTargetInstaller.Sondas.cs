using ControlPlane.Core.Security;
using System.Net;

namespace Agent.Installers.Cerberus;

public sealed partial class CerberusTargetInstaller
{
    /// <summary>
    /// El certificado que sirve el Cerberus de la conexión en el puerto del sitio. La sonda va al servidor Windows
    /// (el sitio puede ser otra máquina): a la dirección del nombre del sitio si es una de las del servidor, si no a
    /// la de gestión; el nombre del sitio va siempre como SNI. El TLS empieza como dice el servicio de Cerberus de la
    /// conexión, y la sonda la cuenta el guardián.
    /// </summary>
    async Task<ServedCertificateObservation> ObservarAsync(
        CerberusConnection conexion, string host, int port, bool conReserva, CancellationToken ct)
    {
        var puerto = Puerto(port);
        var inicio = ServicioDeCerberus.InicioDelTls(conexion.CerberusService, puerto);
        var servidor = Servidor(conexion);
        var nombre = string.IsNullOrWhiteSpace(host) ? servidor : host.Trim();
        var direccion = servidor;

        if (!string.Equals(nombre, servidor, StringComparison.OrdinalIgnoreCase)
            && await DireccionesDelServidorAsync(conexion, ct) is { } delServidor)
        {
            IReadOnlySet<IPAddress> delSitio;
            try
            {
                delSitio = await opsFactory.ResolverAsync(nombre, ct);
            }
            catch (Exception exc) when (!ct.IsCancellationRequested && ServedCertificateProbe.NoLlegoAConectar(exc))
            {
                delSitio = new HashSet<IPAddress>();
            }

            if (delSitio.FirstOrDefault(delServidor.Contains) is { } delMismoServidor)
            {
                direccion = delMismoServidor.ToString();
            }
        }

        return await ContadaAsync(conexion, direccion, nombre, puerto, inicio,
            ServedCertificateProbe.PlazoPredeterminado, conReserva, ct);
    }
}
