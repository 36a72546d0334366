using System;

namespace Agent.Installers.F5;

/// <summary>
/// Rutas del management API, con los nombres de objeto particionados.
/// </summary>
public static class F5Rutas
{
    /// <summary>Un perfil client-ssl, particionado.</summary>
    public static string Perfil(F5Connection conn, string perfil)
        => $"/mgmt/tm/ltm/profile/client-ssl/{Objeto(conn, perfil)}";

    /// <summary>El directorio de archivos (<c>ssl_certs</c>/<c>ssl_keys</c>) y el nombre del objeto, particionados.</summary>
    public static string Archivo(F5Connection conn, string tipo, string nombre)
        => $"/mgmt/tm/sys/file/{tipo}/{Objeto(conn, nombre)}";

    /// <summary>La colección <c>profiles</c> de un virtual; el virtual, particionado.</summary>
    public static string ProfilesDelVirtual(F5Connection conn, string virtualServer)
        => $"/mgmt/tm/ltm/virtual/{Objeto(conn, virtualServer)}/profiles";

    /// <summary>Un perfil concreto de la colección del virtual, particionado.</summary>
    public static string PerfilDelVirtual(F5Connection conn, string virtualServer, string perfil)
        => $"{ProfilesDelVirtual(conn, virtualServer)}/{Objeto(conn, perfil)}";

    /// <summary>
    /// Un nombre de objeto en la sintaxis de ruta del management API: <c>~particion~nombre</c>. Si el nombre no
    /// viene particionado se le antepone la partición de la conexión; el resto se escapa y cada «/» pasa a «~».
    /// </summary>
    private static string Objeto(F5Connection conn, string nombre)
        => Uri.EscapeDataString(nombre.StartsWith('/') ? nombre : $"/{conn.ParticionResuelta}/{nombre}").Replace(
            "%2F", "~", StringComparison.Ordinal);
}
