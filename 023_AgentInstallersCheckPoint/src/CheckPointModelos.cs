using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Installers.CheckPoint;

/// <summary>
/// Conexión al dispositivo Check Point (Management Server o Gateway gestionado) persistida en el vault interno del agente.
/// </summary>
/// <param name="ManagementHost">Dirección del Management Server (IP o hostname).</param>
/// <param name="GatewayName">Nombre del objeto Check Point del gateway a gestionar.</param>
/// <param name="PolicyPackage">Paquete de directivas del agente.</param>
/// <param name="ApiKey">API Key de acceso, si se usa ese método de acceso.</param>
/// <param name="Usuario">Usuario de acceso al Management Server.</param>
/// <param name="Contrasena">Contraseña del usuario indicado.</param>
/// <param name="ManagementPort">Puerto de la API REST del Management Server. En blanco usa 443.</param>
/// <param name="ManagementCertThumbprint">Huella del certificado del servidor.</param>
/// <param name="CertificateUse">Uso PKI del objeto <c>host</c> del agente.</param>
/// <param name="Contexto">Texto descriptivo de la conexión.</param>
public sealed record CheckPointConexion(
    string ManagementHost,
    string GatewayName,
    string PolicyPackage,
    string? ApiKey = null,
    string? Usuario = null,
    string? Contrasena = null,
    string? ManagementPort = null,
    string? ManagementCertThumbprint = null,
    string? CertificateUse = null,
    string? Contexto = null)
{
    /// <summary>Puerto efectivo de la API REST (443 si está en blanco o no es un puerto válido).</summary>
    public int PuertoResuelto => int.TryParse(ManagementPort, out var p) && p is > 0 and <= 65535 ? p : 443;

    /// <summary>Credencial con la API Key y el usuario/contraseña de la conexión.</summary>
    public CheckPointCredencial Credencial => new(ApiKey, Usuario, Contrasena);

    /// <summary>
    /// Deserializa el JSON guardado en el vault.
    /// Lanza <see cref="InvalidOperationException"/> si el resultado es nulo.
    /// </summary>
    public static CheckPointConexion FromVaultJson(string json) =>
        JsonSerializer.Deserialize<CheckPointConexion>(json, Opciones)
        ?? throw new InvalidOperationException("Conexión Check Point inválida en el vault.");

    /// <summary>
    /// Case-insensitive matching lets vault JSON written as "managementHost" or "MANAGEMENTHOST"
    /// still bind to the positional record parameters. Omitted optional properties take their null
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// Sesión autenticada contra la API REST de Management.
/// </summary>
/// <param name="Sid">Identificador de sesión.</param>
/// <param name="EsCluster">Indica si el objeto destino es un cluster.</param>
public sealed record CheckPointSesion(string Sid, bool EsCluster);

/// <summary>
/// Gateway o cluster Check Point gestionado por el Management Server.
/// </summary>
/// <param name="Name">Nombre del objeto en Check Point.</param>
/// <param name="Ipv4">IPv4 principal del objeto.</param>
/// <param name="EsCluster">Indica si el objeto es un cluster.</param>
/// <param name="Interfaces">Direcciones IPv4 adicionales conocidas de las interfaces del gateway/cluster.</param>
public sealed record CheckPointGateway(string Name, string Ipv4, bool EsCluster, IReadOnlyList<string>? Interfaces = null)
{
    /// <summary>Todas las direcciones conocidas (IPv4 principal más interfaces), sin duplicados.</summary>
    public IReadOnlyList<string> Direcciones
    {
        // With a null Interfaces list the result is just the principal address, or empty if Ipv4
        // is empty.
        get
        {
            var set = new List<string> { Ipv4 }
                .Concat(Interfaces ?? [])
                .OfType<string>()
                .Where(d => d.Length > 0)
                .Distinct(StringComparer.Ordinal);
            // Spreading into a collection expression materializes the lazy query, so every read of
            // the property builds a new list and later changes to Interfaces show up on the next
            // read.
            return [.. set];
        }
    }
}

/// <summary>
/// Credencial con la que hay que abrir la sesión, ya resuelta desde <see cref="CheckPointConexion"/>.
/// </summary>
public sealed record CheckPointCredencial(string? ApiKey, string? Usuario, string? Contrasena);
