using System.Net.Sockets;

namespace ControlPlane.Core.Domain;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ControlPlane.Core.Contracts;

/// <summary>
/// Un nombre del que este Control Plane está autorizado.
///
/// <paramref name="Nombre"/> va en minúsculas, sin punto inicial, y una dirección
/// IP sale ya canónica: lo que se guarda y lo que se compara no pasan por la red,
/// así que no toleran ninguna variación.
/// </summary>
/// <param name="EsDireccionIp">
/// Una IP no tiene subdominios, así que nunca los arrastra.
/// </param>
/// <param name="IncluyeSubdominios">
/// Cubre también los nombres bajo él, a cualquier profundidad, y su comodín.
/// </param>
public sealed record DominioAutorizado(
    string Nombre,
    bool EsDireccionIp,
    bool IncluyeSubdominios);

/// <summary>
/// Qué nombres está autorizado este Control Plane a pedir y renovar.
///
/// No es del certificado: es de la instalación. La autoridad es de quien
/// administra el sistema, y vive aquí, donde el panel puede tocarla.
/// </summary>
/// <param name="PermitirTodos">
/// Sin límites.
/// </param>
public sealed record AutorizacionDeDominios(
    bool PermitirTodos,
    IReadOnlyList<DominioAutorizado> Dominios)
{
    /// <summary>Sin ningún límite.</summary>
    public static readonly AutorizacionDeDominios Todos = new(true, Array.Empty<DominioAutorizado>());

    /// <summary>¿Cubre este nombre lo autorizado?</summary>
    /// <remarks>
    /// Es pura —no mira el DNS ni nada del exterior—, así que no depende
    /// de una red que se cae o de un resolutor que miente.
    /// </remarks>
    public bool Cubre(string nombre)
    {
        if (PermitirTodos) return true;
        if (string.IsNullOrWhiteSpace(nombre)) return false;

        var candidato = nombre.Trim();
        // Un nombre absoluto llega con su punto final.
        if (candidato.EndsWith('.')) candidato = candidato[..^1];

        // Anything with a colon, or made only of digits and dots, is treated as an address and
        // never falls through to the DNS name rules.
        if (candidato.Contains(':') || candidato.All(c => char.IsAsciiDigit(c) || c == '.'))
        {
            var ip = DireccionCanonica(candidato);
            // An address matches only an entry flagged as an IP, by exact canonical text, so
            // subdomain flags never widen it.
            return ip is not null && Dominios.Any(d => d.EsDireccionIp && d.Nombre == ip);
        }

        // Lowercased only after the IP branch, so stored names, already lowercase, compare with
        // ordinal equality.
        candidato = candidato.ToLowerInvariant();

        // Forma canónica de un comodín (RFC 8555 §7.1.4 identifica el SAN por su texto).
        var comodin = candidato.StartsWith("*.", StringComparison.Ordinal);
        // For *.shop.example.com the label check runs on shop.example.com; the asterisk itself
        // would fail it.
        var nombreDns = comodin ? candidato[2..] : candidato;

        // _acme-challenge, @ y demás nombres de servicio con barra baja no pasan:
        // la autorización describe nombres que el cliente puede resolver.
        if (!EsNombreDns(nombreDns)) return false;

        // Order of entries does not matter: the first match returns true, and no entry ever
        // denies.
        foreach (var autorizado in Dominios)
        {
            // El nombre autorizado literal solo cubre el nombre exacto, nunca el comodín.
            if (!comodin && nombreDns == autorizado.Nombre) return true;

            // Con subdominios: cubre su comodín y cualquier nombre bajo él, a cualquier
            // profundidad, siempre que no cruce un sufijo público.
            if (autorizado.IncluyeSubdominios && autorizado.Nombre.Contains('.'))
            {
                // A wildcard of the authorized name itself is covered only with subdomains, and
                // only when the name has a dot, so a bare TLD entry never covers anything below
                // it.
                if (comodin && nombreDns == autorizado.Nombre) return true;

                // The leading dot keeps badexample.com from matching example.com.
                if (nombreDns.EndsWith("." + autorizado.Nombre, StringComparison.Ordinal)
                    && NoCruzaUnSufijo(nombreDns, autorizado.Nombre))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Qué dominio de la lista lo cubre, para que la orden lo nombre.</summary>
    public string? QuienLoCubre(string nombre)
        => Dominios.FirstOrDefault(d => d.Nombre != nombre
            && new AutorizacionDeDominios(false, [d]).Cubre(nombre))?.Nombre;

    /// <summary>El primer nombre, en el orden recibido, que no está cubierto.</summary>
    public string? PrimeroSinCubrir(System.Collections.Generic.IEnumerable<string> nombres)
        => nombres.FirstOrDefault(n => !Cubre(n));

    // sufijos públicos
    private static bool NoCruzaUnSufijo(string nombre, string dominio)
    {
        // The authorized domain must be the public suffix of the candidate or lie below it; an
        // entry like co.uk stops covering x.co.uk when co.uk is itself a suffix.
        var sufijo = SufijosPublicos.SufijoPublico(nombre, out _);
        return dominio == sufijo || dominio.EndsWith("." + sufijo, StringComparison.Ordinal);
    }

    private static string? DireccionCanonica(string texto)
    {
        // Hex digits and colons only: no zone index, no embedded IPv4 dots, so one address has one
        // stored form.
        if (texto.Contains(':'))
        {
            // IPAddress.TryParse acepta CUALQUIER texto con forma de dirección IPv6, y en
            // Linux acepta ademas el '%zona' del enlace local. Una direccion del panel se
            // escribe en hexadecimal y ':', nada mas.
            if (!texto.All(c => char.IsAsciiHexDigit(c) || c == ':')) return null;

            return IPAddress.TryParse(texto, out var ipv6)
              && ipv6.AddressFamily == AddressFamily.InterNetworkV6
                ? ipv6.ToString()
                : null;
        }

        // Digits-and-dots text goes to DireccionIp.Canonica; a null result makes the name
        // uncovered.
        return DireccionIp.Canonica(texto)?.ToString();
    }

    // sin parsear
    public static bool EsNombreDns(string nombre)
    {
        // 253 is the longest textual DNS name without its trailing dot; empty is rejected before
        // Split would yield one empty label.
        if (nombre.Length is > 253 or 0) return false;

        var etiquetas = nombre.Split('.');
        // Labels of 1 to 63 lowercase ASCII letters, digits or inner hyphens; underscores,
        // asterisks and uppercase all fail.
        return etiquetas.All(e => e.Length is > 0 and <= 63
                                  && e[0] != '-' && e[^1] != '-'
                                  && e.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
            // Una última etiqueta solo de dígitos no es un TLD.
            && !etiquetas[^1].All(char.IsAsciiDigit);
    }
}
