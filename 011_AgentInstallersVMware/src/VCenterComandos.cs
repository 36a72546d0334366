namespace Agent.Installers.VMware;

/// <summary>
/// Las <b>órdenes</b> con las que se cambia el certificado de un vCenter Server con
/// «certificate-manager»: reemplazarlo por uno firmado por una AC, dando los archivos.
/// </summary>
public static class VCenterComandos
{
    /// <summary>La utilidad de VMware para manejar los certificados del appliance.</summary>
    public const string Utilidad = "/usr/lib/vmware-vmca/bin/certificate-manager";

    /// <summary>Directorio de trabajo en el vCenter, bajo <c>/tmp</c>, uno por sitio.</summary>
    public static string DirectorioDeTrabajo(string siteName) => $"/tmp/orbit-vcenter-{Sanear(siteName)}";

    /// <summary>
    /// El site name va a una ruta que se pasa a la línea de órdenes: se deja solo letra,
    /// dígito, guion y barra baja, y como mucho 40 caracteres.
    /// </summary>
    public static string Sanear(string nombre)
    {
        // Disallowed characters are dropped, not replaced, so "site a/b" becomes "siteab"; quotes,
        // spaces and slashes never reach the path.
        var limpio = new string(nombre.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // An empty result falls back to "destino", so the directory never ends in a bare
        // "orbit-vcenter-". The 40-character cap applies after filtering.
        return limpio.Length == 0 ? "destino" : limpio[..Math.Min(limpio.Length, 40)];
    }

    /// <summary>Crea el directorio de trabajo con permisos 700.</summary>
    public static string PrepararDirectorio(string dir) => $"install -d -m 700 {Citar(dir)}";

    /// <summary>Borrado seguro: el material que hay en ese directorio es clave de máquina.</summary>
    public static string BorradoSeguro(string dir) => $"shred -u {Citar(dir)}/* 2>/dev/null; rm -rf {Citar(dir)} 2>/dev/null; true";

    /// <summary>
    /// Las respuestas, en el orden en que las pregunta:
    ///
    /// <c>1</c> reemplazar por un certificado firmado por una AC
    /// <c>usuario SSO</c>
    /// <c>contraseña SSO</c>
    /// <c>2</c>
    /// <c>certificado</c> ruta
    /// <c>clave privada</c> ruta
    /// <c>AC raíz</c> ruta
    /// </summary>
    public static IReadOnlyList<string> Respuestas(
        string usuarioSso, string claveSso, string rutaCert, string rutaClave, string rutaCa) =>
    [
        "1",
        usuarioSso,
        claveSso,
        "2",
        rutaCert,
        rutaClave,
        rutaCa,
        // confirmación de que reemplaza los servicios con el certificado
        "Y",
    ];

    /// <summary>Primera línea de la salida que parece un error (recortada a 300 caracteres),
    /// o <c>null</c> si no hay ninguna.</summary>
    public static string? PrimerError(string? salida)
    {
        if (string.IsNullOrWhiteSpace(salida))
        {
            return null;
        }

        // Trimming each piece also strips a trailing '\r', so CRLF output is handled.
        foreach (var pedacito in salida.Split('\n'))
        {
            var l = pedacito.Trim();
            if (l.Length == 0)
            {
                continue;
            }

            // The first matching line in output order wins. The case-insensitive "Error" also
            // covers "ERROR:", and "failed to" matches anywhere in the line.
            if (l.StartsWith("Error", StringComparison.OrdinalIgnoreCase)
                || l.StartsWith("ERROR:", StringComparison.Ordinal)
                || l.Contains("Status : 0% Completed [Operation failed", StringComparison.Ordinal)
                || l.Contains("failed to", StringComparison.OrdinalIgnoreCase))
            {
                return l.Length <= 300 ? l : l[..300];
            }
        }

        return null;
    }

    /// <summary>
    /// Each ' becomes '\'' (close, escaped quote, reopen), so a'b becomes 'a'\''b'. Null quotes as
    /// ''.
    /// </summary>
    private static string Citar(string? valor) =>
        "'" + (valor ?? string.Empty).Replace("'", "'\\''") + "'";
}
