using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Plugins;
using ControlPlane.Core.Security;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Lo de Tomcat POR WinRM: las comprobaciones previas y el script que
/// mira el directorio del keystore en el Windows del destino.
/// </summary>
internal static class TomcatPorWinRm
{
    /// <summary>
    /// UNA ruta de ejemplo para el keystore en Windows.
    /// </summary>
    private const string EjemploDeKeystore = @"C:\Program Files\Apache Software Foundation\Tomcat 9.0\conf\orbit.p12";

    /// <summary>
    /// Exit code the directory script uses for a missing directory. It is kept apart from other
    /// codes so MotivoDelDirectorio can tell the cases apart.
    /// </summary>
    private const int SalidaSinDirectorio = 66;

    /// <summary>
    /// Lo que se puede comprobar ANTES DE TOCAR NADA.
    /// </summary>
    public static void Exigir(TomcatConnection conn)
    {
        if (conn.ResolvedExecutionMode == ModoDeEjecucion.Local)
        {
            var mal = RutaPorElModo.Motivo("Ruta del keystore", conn.KeystorePath, false);
            if (mal is not null)
                throw new TargetOperationFailedException("site-location-not-valid", $"{mal} No se tocó nada.");
        }

        // Every check below applies only to WinRM mode; any other mode returns here without
        // further checks.
        if (conn.ResolvedExecutionMode != ModoDeEjecucion.WinRm) return;

        // Por WinRM no se entra a un contenedor.
        if (conn.Contenedor is not null)
            throw new TargetOperationFailedException("winrm-not-supported-here",
                "Por WinRM Orbit no entra a un contenedor de Docker: dejá vacío «Contenedor de Docker». No se tocó nada.");

        // An empty path cannot fall back to the canonical keystore route, which is a Linux path.
        if (string.IsNullOrWhiteSpace(conn.KeystorePath))
            throw new TargetOperationFailedException("winrm-connection-incomplete",
                $"Por WinRM hace falta la ruta del keystore (p. ej. {EjemploDeKeystore}): la canónica es de Linux. No se tocó nada.");

        // La ruta tiene que ser de Windows.
        if (!RutaDeWindows.EsValida(conn.KeystorePath))
            throw new TargetOperationFailedException("windows-path-not-valid",
                $"Por WinRM la ruta del keystore tiene que ser {RutaDeWindows.Forma.QueAdmite}. No se tocó nada.");

        // Empty is rejected, and so is the manifest default after trimming and ignoring case,
        // since that default is the Linux command.
        if (string.IsNullOrWhiteSpace(conn.ReloadCommand)
            || string.Equals(conn.ReloadCommand.Trim(),
                   PluginManifestCatalog.DefaultValueOf("Tomcat", "reloadCommand"),
                   StringComparison.OrdinalIgnoreCase))
            throw new TargetOperationFailedException("winrm-connection-incomplete",
                "Por WinRM el comando de recarga tiene que ser el de Windows (p. ej. Restart-Service Tomcat9): el de Linux no existe ahí. No se tocó nada.");
    }

    // EL DIRECTORIO DE LA RUTA tiene que existir en el Windows del destino — con PowerShell.
    public static string ExisteElDirectorio(string keystore)
        => $"if (Test-Path -LiteralPath {PowerShellDeWindows.Literal(RutaDeWindows.Directorio(keystore))} -PathType Container) " +
           $"{{ exit 0 }} else {{ exit {SalidaSinDirectorio} }}";

    /// <summary>
    /// Exit 0 means the directory exists and 66 means it is missing. Any other code, such as 1, is
    /// reported as unreadable with that code.
    /// </summary>
    public static TargetOperationFailedException? MotivoDelDirectorio(int salida, string keystore)
        => salida switch
        {
            0 => null,
            SalidaSinDirectorio => new TargetOperationFailedException("tomcat-keystore-dir-missing",
                $"El directorio de «{keystore}» no existe en el Windows: un despliegue no podría escribir ahí."),
            _ => new TargetOperationFailedException("windows-place-unreadable",
                $"No se pudo mirar el directorio de «{keystore}» en el Windows (salida {salida})."),
        };
}
