using System;
using System.Collections.Generic;
using System.Linq;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.F5;

/// <summary>
/// Resuelve a qué perfil client-ssl apunta el orden. Con <c>virtualServer</c> manda ese: si no existe,
/// no hay candidatos (y NO el SNI). Sin <c>virtualServer</c>, elige por el hostname del
/// sitio contra el <c>servername</c> por defecto del perfil. Funciones puras: sin red, testeables.
/// </summary>
public static class F5ProfileResolver
{
    /// <summary>
    /// Candidatos para un orden: los <c>F5Profile</c> a los que apunta. Con <c>virtualServer</c>, los perfiles
    /// colgados de ese virtual; si no existe, ninguno (nunca cae al SNI). Sin <c>virtualServer</c>, todos los
    /// perfiles, para que el SNI elija.
    /// </summary>
    public static IReadOnlyList<F5Profile> Candidatos(
        IReadOnlyList<F5Profile> perfiles, IReadOnlyList<F5VirtualServer> virtuales, string? virtualServer)
    {
        // A blank or missing virtualServer leaves every profile in play, so the hostname decides
        // later in Para.
        if (string.IsNullOrWhiteSpace(virtualServer))
            return perfiles;

        // Names are compared by their last segment only, so "/Common/vs1" and "vs1" find the same
        // virtual server.
        var vs = virtuales.FirstOrDefault(v => Mismo(v.Name, virtualServer));
        if (vs is null)
            return Array.Empty<F5Profile>();

        // An existing virtual server with no matching profiles also yields an empty list rather
        // than falling back to all profiles.
        return perfiles.Where(p => vs.Profiles.Any(x => Mismo(x, p.Name))).ToList();
    }

    /// <summary>Dos nombres refieren al mismo objeto si difieren solo en la particion: F5 los puede escribir desnudos o con «/particion/».</summary>
    public static bool MismoNombre(string a, string b) => Mismo(a, b);

    private static bool Mismo(string a, string b) => string.Equals(Corto(a), Corto(b), StringComparison.Ordinal);

    /// <summary>
    /// Keeps only what follows the last slash, e.g. "/Common/site" gives "site". The comparison in
    /// Mismo stays case-sensitive.
    /// </summary>
    private static string Corto(string nombre)
        => nombre.Contains('/') ? nombre[(nombre.LastIndexOf('/') + 1)..] : nombre;

    /// <summary>El perfil cuyo <c>servername</c> por defecto es el del hostname, o null (caso ambiguo: no se adivina).</summary>
    public static F5Profile? Para(IReadOnlyList<F5Profile> perfiles, string hostname)
    {
        var querido = EndpointServerName.Normalize(hostname);
        // A hostname that normalizes to nothing never matches, not even a profile with an empty
        // servername.
        if (querido.Length == 0) return null;
        // An exact normalized match wins over a Matches hit, so a more general servername cannot
        // take precedence over an exact one.
        return perfiles.FirstOrDefault(p => EndpointServerName.Normalize(p.ServerName) == querido)
               ?? perfiles.FirstOrDefault(p => EndpointServerName.Matches(p.ServerName, querido));
    }
}
