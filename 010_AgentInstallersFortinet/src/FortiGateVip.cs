using System;
using System.Collections.Generic;

namespace Agent.Installers.Fortinet;

/// <summary>Un VIP del FortiGate tal como lo lista la API.</summary>
/// <param name="Nombre">El nombre del VIP en el FortiGate.</param>
/// <param name="Tipo">El tipo del VIP. Un VIP TLS es <c>server-load-balance</c>.</param>
/// <param name="TipoDeServidor">El tipo de servidor del balanceo. <c>null</c> si la API no lo trajo.</param>
/// <param name="EsLista">Si la forma de <c>ssl-certificate</c> que devolvió la API es una lista.</param>
/// <param name="Certificados">Los nombres de certificado tal como los devolvió la API.</param>
/// <param name="PuertoExterno">El puerto por el que entran las conexiones. <c>null</c> si no se conoce.</param>
/// <param name="FormaConocida">Si el VIP trajo una forma de <c>ssl-certificate</c> que entendemos.</param>
public sealed record FortiGateVip(
    string Nombre,
    string Tipo,
    string TipoDeServidor,
    bool EsLista,
    IReadOnlyList<string> Certificados,
    int? PuertoExterno,
    bool FormaConocida = true)
{
    /// <summary>Los <c>type-server</c> que terminan TLS.</summary>
    private static readonly HashSet<string> TerminanTls = new(["https", "ssl", "imaps", "pop3s", "smtps"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Si el VIP es un balanceo que termina TLS.</summary>
    public bool SirveTls
        => string.Equals(Tipo, "server-load-balance", StringComparison.OrdinalIgnoreCase) && TipoDeServidor != null && TerminanTls.Contains(TipoDeServidor);
}
