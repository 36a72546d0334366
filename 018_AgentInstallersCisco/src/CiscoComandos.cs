using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Installers.Cisco;

/// <summary>
/// Los comandos que Orbit le manda al CLI de un Cisco (ASA e IOS-XE) y la lectura de lo que contestan. Sin red.
/// </summary>
/// <remarks>
/// Los que cambian algo entran a <c>configure terminal</c> y salen con <c>end</c>; la sesión manda cada línea
/// por separado y espera el prompt entre una y otra.
/// </remarks>
public static class CiscoComandos
{
    /// <summary>Una línea que nombra un trustpoint: la del running-config (ASA e IOS) o la de <c>show crypto pki trustpoints</c>.</summary>
    private static readonly Regex LineaDeTrustpoint =
        new(@"^(?:crypto (?:ca|pki) trustpoint (?<n>\S+)|Trustpoint (?<n>\S+?):)$", RegexOptions.Compiled);

    /// <summary>Un certificado del <c>certificate chain</c> del running-config: su línea de apertura.</summary>
    private static readonly Regex AperturaDeCertificado = new(@"^certificate(?: ca)? [0-9A-Fa-f]+$", RegexOptions.Compiled);

    // ---- ASA ----

    public static string MostrarTrustpointAsa(string trustpoint) => $"show running-config crypto ca trustpoint {trustpoint}";

    public static string MostrarTrustpointsAsa() => "show running-config crypto ca trustpoint";

    public static string MostrarCertificadoAsa(string trustpoint) => $"show running-config crypto ca certificate chain {trustpoint}";

    public static string MostrarInterfacesAsa() => "show nameif";

    public static string MostrarAsociacionesAsa() => "show running-config ssl";

    /// <summary>Los pares de llaves de los dos tipos que un import deja: RSA y ECDSA.</summary>
    public static string[] MostrarLlavesAsa() => ["show crypto key mypubkey rsa", "show crypto key mypubkey ecdsa"];

    public static string[] CrearTrustpointEnAsa(string trustpoint) =>
        ["configure terminal", $"crypto ca trustpoint {trustpoint}", "enrollment terminal", "end"];

    /// <summary>El trustpoint de CA y el <c>authenticate</c> que espera el PEM; la sesión lo pega y confirma.</summary>
    public static string[] CrearCaEnAsa(string trustpoint) =>
        ["configure terminal", $"crypto ca trustpoint {trustpoint}", "enrollment terminal", "exit", $"crypto ca authenticate {trustpoint}"];

    /// <summary>El import que espera el Base64 del PKCS#12; la sesión lo pega y cierra con <c>quit</c>.</summary>
    public static string[] ImportarEnAsa(string trustpoint, string passphrase) =>
        ["configure terminal", $"crypto ca import {trustpoint} pkcs12 {passphrase}"];

    public static string[] BorrarTrustpointEnAsa(string trustpoint) =>
        ["configure terminal", $"no crypto ca trustpoint {trustpoint}"];

    /// <summary>El par del nombre, sea del tipo que sea: el tipo que no tiene ese nombre contesta que no hay.</summary>
    public static string[] BorrarLlavesEnAsa(string nombre) =>
        ["configure terminal", $"crypto key zeroize rsa label {nombre} noconfirm", $"crypto key zeroize ecdsa label {nombre} noconfirm"];

    public static string[] AsociarEnAsa(string trustpoint, string interfaz) =>
        ["configure terminal", $"ssl trust-point {trustpoint} {interfaz}", "end"];

    /// <summary>Guarda la configuración en curso como la de arranque (ASA e IOS).</summary>
    public static string Guardar() => "write memory";

    // ---- IOS-XE ----

    public static string MostrarTrustpointIos(string trustpoint) => $"show crypto pki trustpoints {trustpoint}";

    public static string MostrarTrustpointsIos() => "show crypto pki trustpoints";

    public static string MostrarCertificadoIos(string trustpoint) =>
        $"show running-config | section crypto pki certificate chain {trustpoint}";

    public static string MostrarTrustpointHttpsIos() => "show running-config | include ip http secure-trustpoint";

    public static string[] CrearCaEnIos(string trustpoint) =>
        ["configure terminal", $"crypto pki trustpoint {trustpoint}", "enrollment terminal", "revocation-check none", "exit",
         $"crypto pki authenticate {trustpoint}"];

    public static string[] ImportarEnIos(string trustpoint, string passphrase) =>
        ["configure terminal", $"crypto pki import {trustpoint} pkcs12 terminal password {passphrase}"];

    public static string[] BorrarTrustpointEnIos(string trustpoint) =>
        ["configure terminal", $"no crypto pki trustpoint {trustpoint}"];

    /// <summary>Ata el trustpoint y reinicia el servidor HTTPS, que sólo así toma el certificado nuevo.</summary>
    public static string[] AsociarHttpsEnIos(string trustpoint) =>
        ["configure terminal", $"ip http secure-trustpoint {trustpoint}", "no ip http secure-server", "ip http secure-server", "end"];

    // ---- Lectura ----

    /// <summary>Si la salida nombra al trustpoint.</summary>
    public static bool DiceQueExiste(string salida, string trustpoint)
        => TrustpointsDe(salida).Contains(trustpoint, StringComparer.Ordinal);

    /// <summary>Los trustpoints que nombra la salida, sin repetir, en su orden.</summary>
    public static IReadOnlyList<string> TrustpointsDe(string salida)
        => Lineas(salida).Select(l => LineaDeTrustpoint.Match(l)).Where(m => m.Success)
            .Select(m => m.Groups["n"].Value).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Si <c>show crypto key mypubkey</c> lista un par con ese nombre (<c>Key name: …</c>).</summary>
    public static bool TieneLlaves(string salida, string nombre)
        => Lineas(salida).Any(l => string.Equals(l, $"Key name: {nombre}", StringComparison.Ordinal));

    /// <summary>
    /// Las huellas SHA-256 (hexadecimal en mayúsculas) de los certificados del <c>certificate chain</c>: cada uno es
    /// el volcado hexadecimal de su DER entre su línea <c>certificate …</c> y su <c>quit</c>.
    /// </summary>
    public static IReadOnlyList<string> HuellasDe(string salida)
    {
        var huellas = new List<string>();
        StringBuilder? hex = null;
        foreach (var l in Lineas(salida))
        {
            if (AperturaDeCertificado.IsMatch(l)) hex = new StringBuilder();
            else if (hex is not null && l == "quit")
            {
                huellas.Add(Convert.ToHexString(SHA256.HashData(Convert.FromHexString(hex.ToString()))));
                hex = null;
            }
            else hex?.Append(l.Replace(" ", "", StringComparison.Ordinal));
        }
        return huellas;
    }

    /// <summary>Los nombres de <c>show nameif</c>: la segunda columna, sin la fila de títulos.</summary>
    public static IReadOnlyList<string> InterfacesDe(string salida)
        => Lineas(salida).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 3 && c[0] != "Interface" && int.TryParse(c[^1], out _))
            .Select(c => c[1]).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Las líneas <c>ssl trust-point &lt;trustpoint&gt; &lt;interfaz&gt;</c>; la que no nombra interfaz no ata ninguna.</summary>
    public static IReadOnlyList<(string Trustpoint, string Interfaz)> AsociacionesDe(string salida)
        => Lineas(salida).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 4 && c[0] == "ssl" && c[1] == "trust-point")
            .Select(c => (c[2], c[3])).ToList();

    /// <summary>El trustpoint de <c>ip http secure-trustpoint &lt;tp&gt;</c>; <c>null</c> si el servidor HTTPS no tiene.</summary>
    public static string? TrustpointHttpsDe(string salida)
        => Lineas(salida).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length == 4 && c[0] == "ip" && c[1] == "http" && c[2] == "secure-trustpoint")
            .Select(c => c[3]).FirstOrDefault();

    private static IEnumerable<string> Lineas(string salida)
        => CiscoRespuesta.Limpia(salida).Split('\n').Select(l => l.Trim());
}
