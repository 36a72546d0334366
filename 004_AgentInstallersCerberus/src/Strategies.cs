/*
 * Names the file-based strategy and defines the contract for delivering a certificate to Cerberus.
 * The contract covers backing up the current setup, applying new material, restoring from the
 * backup, and discarding it, all through an ICerberusOps.
 */
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Cerberus;

public static class EstrategiasDeCerberus
{
    public const string Archivos = "archivos";
}

/// <summary>Cómo el certificado llega a Cerberus.</summary>
public interface IAplicacionDelCertificado
{
    string Estrategia { get; }

    bool PideReiniciarElServicio { get; }

    Task<string> RespaldarAsync(ICerberusOps ops, CerberusServicio servicio, CancellationToken ct);
    Task AplicarAsync(ICerberusOps ops, CerberusServicio servicio, MaterialDeCerberus material, CancellationToken ct);
    Task RestaurarAsync(ICerberusOps ops, CerberusServicio servicio, string respaldo, CancellationToken ct);

    Task DescartarAsync(ICerberusOps ops, string respaldo, CancellationToken ct);
}
