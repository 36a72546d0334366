using System;



using System.Text.RegularExpressions;

using ControlPlane.Core.Contracts;

using ControlPlane.Core.Contracts.Plugins;

using ControlPlane.Core.Security;



namespace Agent.Installers.FileReload;

/// <summary>
/// Lo que hace falta para administrar por WinRM un Apache sobre Windows: validar lo declarado y rehusar con un
/// motivo sin tocar nada, y armar los comandos de validación y de recarga.
/// </summary>
internal static class ConexionPorWinRm
{
    /// <summary>
    /// This constant is not referenced in the method shown; the same text is written inline in the
    /// message below.
    /// </summary>
    private const string RutasDeXampp = @"C:\xampp\apache\conf\ssl.crt\server.crt y C:\xampp\apache\conf\ssl.key\server.key";

    public static void Exigir(FileReloadConnection conn, string targetType)
    {
        // Every other execution mode passes without checks.
        if (conn.ResolvedExecutionMode != ModoDeEjecucion.WinRm)
        {
            return;
        }


        // Only Apache passes this check, even though the message also names Tomcat.
        if (!string.Equals(targetType, "Apache", StringComparison.OrdinalIgnoreCase))

        {
            throw new TargetOperationFailedException("winrm-not-supported-here", $"Por WinRM Orbit administra Apache y Tomcat; {targetType} en Windows no. No se tocó nada.");
        }


        if (conn.Contenedor is not null)
        {
            throw new TargetOperationFailedException("winrm-not-supported-here", "Por WinRM Orbit no entra a un contenedor de Docker: dejá vacío «Contenedor de Docker». No se tocó nada.");
        }


        if (conn.ShouldProvisionEndpoint)
        {
            throw new TargetOperationFailedException("winrm-not-supported-here", "Por WinRM Orbit no crea el endpoint TLS: el vhost 443 tiene que existir, apuntando a las rutas de la conexión. Apagá «Aprovisionar el endpoint TLS». No se tocó nada.");
        }


        if (conn.DirectorioDeApache is null)
        {
            throw new TargetOperationFailedException("winrm-connection-incomplete", "Por WinRM hace falta el directorio de Apache (C:\\xampp\\apache o C:\\Apache24): de ahí sale httpd.exe. No se tocó nada.");
        }


        // Por WinRM las rutas las declara la conexión: Orbit no elige el archivo ni reescribe el vhost.
        if (conn.UsesCanonicalPaths)
        {
            throw new TargetOperationFailedException("winrm-connection-incomplete", @"Por WinRM Orbit no elige el archivo ni reescribe la configuración de Apache: decí las rutas del certificado y de la llave en la conexión (en XAMPP, C:\xampp\apache\conf\ssl.crt\server.crt y C:\xampp\apache\conf\ssl.key\server.key). No se tocó nada.");
        }



        // Blank paths are skipped; only paths that are filled in must have Windows form.
        foreach (var (qué, ruta) in new[]
        {
            ("el directorio de Apache", conn.DirectorioDeApache),
            ("la ruta del certificado", conn.CertPath),
            ("la ruta de la llave", conn.KeyPath),
            ("la ruta del chain", conn.ChainPath),
            // Los directorios también: una ruta POSIX no sirve en un equipo Windows.
            ("el directorio de certificados", conn.CertDirectory),
            ("el directorio de llaves", conn.KeyDirectory),
        })
        {
            // Every path is checked before any error is raised about the service, so nothing has
            // been touched when this throws.
            if (!string.IsNullOrWhiteSpace(ruta) && !RutaDeWindows.EsValida(ruta))
            {
                throw new TargetOperationFailedException("windows-path-not-valid", $"Por WinRM {qué} tiene que ser {RutaDeWindows.Forma.QueAdmite}. No se tocó nada.");
            }
        }

        // An empty service name is accepted here; Recarga still uses ServicioDeApache.
        if (!string.IsNullOrWhiteSpace(conn.ApacheService) && !FormaDelServicio.IsMatch(conn.ApacheService))
        {
            throw new TargetOperationFailedException("winrm-connection-incomplete", $"Por WinRM el servicio de Apache tiene que ser {PluginManifestCatalog.ServicioDeWindows.QueAdmite}. No se tocó nada.");
        }
    }

    /// <summary>

    /// <c>httpd.exe -t</c> contra el binario que está junto al Apache de esta conexión y nunca contra el que pudo

    /// resolver el <c>PATH</c> de quien lanza el proceso, que puede ser uno de otra versión y juzgar un

    /// archivo que no es el suyo.

    /// </summary>
    public static string Httpd(FileReloadConnection conn, string argumentos) =>

        "& " + PowerShellDeWindows.Literal(RutaDeWindows.Unir(conn.DirectorioDeApache!, "bin", "httpd.exe")) + " " + argumentos;



    /// <summary>

    /// La validación que dejó declarado el producto, salvo que siga siendo la de Linux: <c>apache2ctl configtest</c>

    /// no existe aquí y en su lugar se usa <c>httpd.exe -t</c>.

    /// </summary>
    public static string Validacion(FileReloadConnection conn, string declarada) =>

        EsLaDeLinux(declarada, FileReloadTargetInstaller.DefaultConfigTestCommand("apache"))

            ? Httpd(conn, "-t")

            : declarada;

    /// <summary>
    /// Si la recarga declarada falta o es la de Linux por omisión, que en Windows no sirve y se reemplaza.
    /// </summary>
    public static bool EsLaRecargaPorOmision(FileReloadConnection conn) =>

        EsLaDeLinux(conn.ReloadCommand, PluginManifestCatalog.DefaultValueOf("Apache", "reloadCommand"));

    /// <summary>
    /// La recarga declarada, o el <b>reinicio del servicio de Windows</b> que le corresponde a este producto: XAMPP y
    /// Apache no recargan así sin más, y bajar y subir el servicio es cortar los sitios por un instante.
    /// </summary>
    public static string Recarga(FileReloadConnection conn) =>

        EsLaRecargaPorOmision(conn)

            ? "Restart-Service -Name " + PowerShellDeWindows.Literal(conn.ServicioDeApache)

            : conn.ReloadCommand.Trim();



    /// <summary>

    /// Un comando vacío, el de Linux por omisión o <c>apache2ctl configtest</c>: ninguno existe donde Apache corre

    /// sobre Windows.

    /// </summary>
    private static bool EsLaDeLinux(string? comando, string porOmision) =>

        string.IsNullOrWhiteSpace(comando)

        || string.Equals(comando.Trim(), porOmision, StringComparison.OrdinalIgnoreCase)

        || string.Equals(comando.Trim(), "apache2ctl configtest", StringComparison.OrdinalIgnoreCase);

    /// <summary>La forma que tiene que tener el nombre del servicio de Apache.</summary>
    private static readonly Regex FormaDelServicio = new(PluginManifestCatalog.ServicioDeWindows.Patron, RegexOptions.CultureInvariant);
}
