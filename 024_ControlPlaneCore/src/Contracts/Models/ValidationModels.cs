/*
 * Immutable records carry domain-validation data: a TXT record with its check results, DNS and
 * HTTP challenges, a CA validation problem, and an issued certificate with its validity window and
 * SHA-256 thumbprint.
 */
using System;
using System.Collections.Generic;

namespace ControlPlane.Core.Contracts.Models;

public sealed record TxtDeLaOrden(string RecordName, string Value)
{
    public PublicacionDelTxt Publicacion { get; init; }

    public string? NombreGuiado { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it is not null unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<string> NombresDeVerificacion { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The list has no setter but is filled in place, and a with-expression copy shares the same
    /// list.
    /// </summary>
    public List<ComprobacionDelTxt> Comprobaciones { get; } = new();

    public string? UltimoRechazo { get; set; }
    public string? UltimoCodigo  { get; set; }
}

public sealed record ComprobacionDelTxt(string Nombre, bool Aprobada, string? Codigo, string? Detalle);

public sealed record DcvChallenge(string DnsName, string RecordName, string TxtValue, int TtlSeconds, bool SharedName = false);

public sealed record Http01Challenge(
    string Token,
    string KeyAuthorization,
    string Carpeta = "acme-challenge")
{
    /// <summary>
    /// Carpeta defaults to this same text.
    /// </summary>
    public const string CarpetaAcme          = "acme-challenge";
    public const string CarpetaPkiValidation = "pki-validation";
}

public sealed record CaValidationProblem(string ProblemType, string ProblemDetail, OrigenDelFallo? Origen = null);

public sealed record IssuedCertificate(
    string CertificatePem,
    string ChainPem,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string SerialNumber,
    string Sha256Thumbprint,
    string? CaOrderReference = null);
