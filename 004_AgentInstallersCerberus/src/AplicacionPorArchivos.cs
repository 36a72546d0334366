/*
 * Applies a new certificate to a Cerberus service through its files. It backs up the settings
 * under a random name and returns that name for later restore or discard. It then builds a .par
 * from the PEM material, writes it for the service's reading account and assigns it to the
 * service.
 */
using System.Security.Cryptography;

namespace Agent.Installers.Cerberus;

/// <summary>
/// Cambio del certificado a través de los archivos de Cerberus: respalda la configuración, escribe un
/// .par nuevo con el material y se lo asigna al servicio.
/// </summary>
public sealed class AplicacionPorArchivos : IAplicacionDelCertificado
{
    public string Estrategia => "archivos";

    public bool PideReiniciarElServicio => false;

    public async Task<string> RespaldarAsync(
        ICerberusOps ops, CerberusServicio servicio, CancellationToken ct)
    {
        // The 16 lowercase hex characters give each backup a distinct name, so a second backup
        // does not overwrite the first.
        var copia = "settings.xml.orbit-respaldo-"
            + RandomNumberGenerator.GetHexString(16, true);
        await ops.RespaldarConfiguracionAsync(copia, ct);
        return copia;
    }

    public async Task AplicarAsync(
        ICerberusOps ops, CerberusServicio servicio,
        MaterialDeCerberus material, CancellationToken ct)
    {
        var (par, huella) = ArchivoDelPar.Armar(material);
        // The file name comes from the thumbprint that Armar returns with the content.
        var nombreConExtensión = CerberusPowerShell.NombreDelPar(huella);
        // The file is written before the service is pointed at it, so the service never names a
        // .par that does not exist yet.
        await ops.EscribirArchivoDelParAsync(nombreConExtensión, par, servicio.CuentaQueLee, ct);
        await ops.EscribirParAsync(servicio.Nombre, nombreConExtensión, ct);
    }

    public Task RestaurarAsync(
        ICerberusOps ops, CerberusServicio servicio, string respaldo, CancellationToken ct)
        => ops.RestaurarParAsync(servicio.Nombre, respaldo, ct);

    public Task DescartarAsync(ICerberusOps ops, string respaldo, CancellationToken ct)
        => ops.DescartarRespaldoAsync(respaldo, ct);
}
