using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// Resultado de importar un certificado en LocalMachine\My. El agente nunca exporta la
/// clave privada: solo entrega la operación persistida para verificar después.
/// </summary>
/// <param name="BackupReference">
/// Referencia no sensible que autoriza un rollback.
/// </param>
/// <param name="PreviousThumbprint">
/// Huella que estaba enlazada al tenant antes de esta operación, si existía.
/// </param>
public sealed record InstallBackup(string BackupReference, string PreviousThumbprint, bool SinCertificadoAnterior = false);

/// <summary>
/// Ventana válida sugerida para iniciar una renovación manual.
/// </summary>
public sealed record VentanaDeRenovacionSugerida(
    DateTime DesdeUtc,
    DateTime HastaUtc,
    Uri Explicacion);

/// <summary>
/// Un extremo candidato para el escaneo acotado. El panel decide siempre
/// los extremos; el agente nunca amplía este conjunto. Un host puede traer varios
/// puertos (la malla descubre endpoints, no solo los 443 por defecto).
/// </summary>
public sealed record ScanTarget(string Host, int Port);

/// <summary>
/// Resultado de inspeccionar un extremo TLS para descubrimiento. No contiene clave privada.
/// </summary>
public sealed record DiscoveredCertInfo(
    string Host,
    int Port,
    bool Reachable,
    string? Error,
    string? Subject,
    string? Issuer,
    IReadOnlyList<string>? SubjectAltNames,
    string? SerialNumber,
    string? Sha256Thumbprint,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter);

/// <summary>
/// Una VM enumerada por la API del hipervisor.
/// </summary>
public sealed record DiscoveredVmInfo(
    string Name,
    string? IpAddress,
    string? PowerState,
    string? GuestOs);
