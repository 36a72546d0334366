/*
 * Immutable records for a host and port with a string map, a coded error, and an account-tagged
 * site.
 */
namespace ControlPlane.Core.Contracts;

/// <summary>
/// Equality compares the Ubicacion dictionary by reference, so maps with equal contents alone don't
/// make two records equal.
/// </summary>
public sealed record SitioConUbicacion(
    string Fqdn,
    int Port,
    IReadOnlyDictionary<string, string> Ubicacion);

public sealed record ProblemaDeUbicacion(string Code, string Error);

public sealed record SitioDeOtraCuenta(string Cuenta, string ConnectionConfig, SitioConUbicacion Sitio);
