using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Installers.Fortinet;

/// <summary>Cada sitio de un FortiGate donde se usa un certificado, y la API que lo cambia.</summary>
public sealed record FortiGateConsumidor(string Codigo, string Ruta, string Campo, bool EsGlobal);

/// <summary>Los consumidores que conocemos.</summary>
public static class FortiGateConsumidores
{
    /// <summary>El VPN SSL para usuarios remotos.</summary>
    public static readonly FortiGateConsumidor SslVpn = new("SslVpn", "vpn.ssl/settings", "servercert", EsGlobal: false);

    /// <summary>La interfaz de administración del FortiGate.</summary>
    public static readonly FortiGateConsumidor AdminGui = new("AdminGui", "system/global", "admin-server-cert", EsGlobal: true);

    /// <summary>El portal de usuarios invitados.</summary>
    public static readonly FortiGateConsumidor PortalCautivo = new("PortalCautivo", "user/setting", "auth-cert", EsGlobal: false);

    /// <summary>Un VIP de balanceo TLS.</summary>
    public static readonly FortiGateConsumidor Vip = new("Vip", "firewall/vip", "ssl-certificate", EsGlobal: false);

    /// <summary>Todos los consumidores conocidos.</summary>
    public static IReadOnlyList<FortiGateConsumidor> Todos { get; } = [SslVpn, AdminGui, PortalCautivo, Vip];

    /// <summary>Busca un consumidor por su código, ignorando mayúsculas y minúsculas.</summary>
    /// <returns>El consumidor, o <c>null</c> si el código no existe o es vacío.</returns>
    public static FortiGateConsumidor PorCodigo(string codigo)
    {
        // A null code falls through to the null return below, the same as an empty or blank one.
        // The check keeps a blank code from being compared at all, so no consumer can ever match
        // by blank code.
        if (!string.IsNullOrWhiteSpace(codigo))
            return Todos.FirstOrDefault(c => string.Equals(c.Codigo, codigo, StringComparison.OrdinalIgnoreCase));

        // Callers must handle null here, since an unknown code is not an error.
        return null;
    }
}
