using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// Only the certificate and chain travel as PEM text. The private key has no PEM field here and is
/// given solely by PrivateKeyLocationRef.
/// </summary>
public sealed record CertificateMaterial(string CertificatePem, string ChainPem, string PrivateKeyLocationRef);
/// <summary>
/// Site is left out of the JSON when null, so bindings for targets without per-site options
/// serialize with no Site key.
/// </summary>
public sealed record TargetBinding(string AgentId, string TargetType, string SiteName, string Hostname, int Port)
{
    /// <summary>
    /// Opciones específicas de sitio para deploy iis-site/3tier/multiweb. El control plane
    /// las resuelve del binding y las incluye por deployment apuntado a este agent; null
    /// para targets que no las usan (iis-https-binding).
    ///
    /// Orden de resolución en el agent (gana el primero no vacío):
    ///   1) Site.Ubicacion[MyRoleName] — el agent lee sus propios roles desde appsettings
    ///      y busca una ruta que matchee su rol. NO depende de mayúsculas/minúsculas ni
    ///      de CN/SAN: cualquier workstation nueva en el entorno se onboardea solo
    ///      editando appsettings.json, sin tocar el binding compartido ni requerir una
    ///      entrada para cada hostname.
    ///   2) Site.CertPath/KeyPath/ChainPath — ruta única compartida; el agent las ajusta
    ///      con FolderConvention para el cert de su CN/SAN. Requiere que esté en la lista
    ///      de CertificateNames del instalador.
    ///   3) paths por target (Deployment.Paths en el agent) — override manual en appsettings.
    ///   4) <InstallRoot>\ssl\certs, \ssl\keys, \ssl\chains por convención.
    /// Site.Ubicacion y Site.* pueden coexistir: el agent prefiere Ubicacion si su rol
    /// tiene entrada.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SiteDeployOptions? Site { get; init; }
}

/// <summary>
/// Opciones de sitio IIS que viajan en TargetBinding.Site del control plane al agent. El
/// campo principal es <paramref name="Ubicacion"/> (ruta por rol); CertPath/KeyPath/
/// ChainPath son la forma antigua, ruta única compartida. El agent prefiere Ubicacion y
/// luego paths; las ignora si no tienen valores útiles. Lo que el agent NO lee desde el
/// contrato — y por lo tanto siempre se lee de su propio appsettings — es MyRoleName (qué
/// rol es) y su inventario de sitios por CN (Sites[]).
/// </summary>
public sealed record SiteDeployOptions(string CertPath, string KeyPath, string ChainPath, bool ProvisionEndpoint)
{
    /// <summary>
    /// Indica si el binding trae alguna ruta de la forma antigua (CertPath, KeyPath o
    /// ChainPath) con valor.
    /// </summary>
    [JsonIgnore]
    public bool HasPaths => !string.IsNullOrWhiteSpace(CertPath)
        || !string.IsNullOrWhiteSpace(KeyPath)
        || !string.IsNullOrWhiteSpace(ChainPath);

    /// <summary>
    /// Carpeta física de destino en el servidor, por rol. Clave = rol (mismo formato que
    /// el agent mapea a su MyRoleName: WEB, WEBPAS, SQL, POSTGRESQL, MYSQL, CONTROL_PLANE,
    /// RABBITMQ…), valor = ruta absoluta de la carpeta. El agent lee este mapa y guarda el
    /// cert como {carpeta}\{FolderConvention}.{pfx|cer} — el nombre del archivo viene de
    /// su CN (igual que siempre), la carpeta sale de este mapa. null en bindings antiguos
    /// o para targets (iis-https-binding, cpsetup, etc.) que no tienen sitio por rol.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? Ubicacion { get; init; }
}

/// <summary>
/// This carries the same SiteName, Hostname and Port as TargetBinding, but without AgentId,
/// TargetType or Site options.
/// </summary>
public sealed record DeployEndpoint(string SiteName, string Hostname, int Port);
/// <summary>
/// The serial number and the SHA-256 thumbprint are separate values. Neither field is derived from
/// the other here.
/// </summary>
public sealed record ExpectedCertificate(string SerialNumber, string Sha256Thumbprint);
/// <summary>
/// Error and Aviso default to null, so two-argument construction yields no warning. Records compare by
/// value, so two results with the same strings are equal.
/// </summary>
public sealed record VerifyResult(bool Success, string? ServedThumbprint, string? Error = null, string? Aviso = null);
