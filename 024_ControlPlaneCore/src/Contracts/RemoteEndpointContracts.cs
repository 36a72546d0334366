using System;
using System.Collections.Generic;
using ControlPlane.Core.Domain;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

// <summary>
// One <c>VirtualHost</c> instance block discovered in the configuration text: its name,
// port, aliases and the file it came from.
// </summary>
// <remarks>
// <see cref="Tls"/> holds the block's TLS configuration when present. <see cref="Ubicacion"/>
// holds the normalized logical location of the block.
// </remarks>
public sealed record DiscoveredVirtualHost(
    string Name,
    int Port,
    IReadOnlyList<string> Aliases,
    string? ConfigFile = null,
    DirectivasTls? Tls = null,
    IReadOnlyDictionary<string, string>? Ubicacion = null);

// <summary>
// Memory-only result of the configuration discovery: configuration files found and every
// <see cref="DiscoveredVirtualHost"/> block parsed from them.
// </summary>
// <remarks>
// <see cref="Recortado"/> is true when enumeration stopped at a cap (the report is partial).
// <see cref="LugaresSinPermiso"/> counts directories skipped because they were unreadable.
// </remarks>
public sealed record DiscoveryReport(
    string? ProductVersion,
    IReadOnlyList<string> ConfigPaths,
    IReadOnlyList<DiscoveredVirtualHost> VirtualHosts)
{
    /// <summary>
    /// Defaults to false, so a report built without setting it reads as complete.
    /// </summary>
    public bool Recortado { get; init; }
    /// <summary>
    /// Zero when every directory could be read; a count above zero means some blocks may be absent
    /// even when Recortado is false.
    /// </summary>
    public int LugaresSinPermiso { get; init; }
}

// <summary>
// A target endpoint to look up: hostname and port, optionally with the site name.
// </summary>
public sealed record TargetEndpointQuery(
    string Hostname,
    int Port,
    string SiteName = "");

// <summary>
// An endpoint the enumerator discovered on the managed server.
// </summary>
public sealed record EnumeratedTargetEndpoint(
    string SiteName,
    string Hostname,
    int Port);

// <summary>
// Installation-wide evidence: a token and the data keys read for it.
// </summary>
public sealed record NotaDeLaInstalacion(
    string Token,
    IReadOnlyDictionary<string, string> Datos);

// <summary>
// Resolves the managed server a plan acts on: the trimmed management host when execution
// is remote (null when that host is blank), or <see cref="Local"/> otherwise.
// </summary>
public static class ServidorAdministrado
{
    /// <summary>
    /// Value returned for local execution; callers compare against it rather than testing for null,
    /// since null means a remote host with a blank address.
    /// </summary>
    public const string Local = "localhost";

    // ManagementHost de la conexión cuando la ejecución es remota; en otro caso, local.
    public static string? DireccionDe(IConexionRemotaDelDestino? conexion) =>
        ConexionRemotaDelDestino.ResolverModoDeEjecucion(conexion) != ModoDeEjecucion.Local
            ? Limpia(conexion!.ManagementHost)
            : Local;

    /// <summary>
    /// Blank or whitespace-only input yields null, never an empty string; otherwise surrounding
    /// whitespace is trimmed, so " web01 " becomes "web01".
    /// </summary>
    public static string? Limpia(string? host) =>
        string.IsNullOrWhiteSpace(host) ? null : host.Trim();
}
