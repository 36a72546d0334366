using System;

using System.Linq;

using System.Net;

using System.Security.Cryptography.X509Certificates;

using ControlPlane.Core.Contracts;



namespace Agent.Installers.FileReload;



/// <summary>

/// Rutas de los archivos del certificado que el Agente escribe cuando <b>Orbit</b> es quien elige el nombre, no ya

/// cuando lo eligen <c>certPath</c> y <c>keyPath</c> de la conexión.

/// <para>

/// Los directorios y los nombres se resuelven en un único lugar para que el archivo que se escribe y el que se

/// valida sean el mismo.

/// </para>

/// </summary>

public static class CanonicalCertificatePaths

{

    /// <summary>

    /// Dónde se deja el certificado cuando lo elige Orbit y la conexión no declara otro directorio.

    /// </summary>

    public const string DefaultCertDirectory = "/etc/orbit/certs";

    /// <summary>

    /// Dónde se deja la llave cuando la elige Orbit y la conexión no declara otro directorio.

    /// </summary>

    public const string DefaultKeyDirectory = "/etc/orbit/private";

    private const string WildcardPrefix = "*.";

    private const string WildcardSpelledOut = "wildcard.";



    /// <summary>

    /// El nombre del archivo al que llevó el certificado. Se prueba el CN, luego el primer DNS del SAN y por último la

    /// primera IP del SAN.

    /// <para>

    /// El prefijo <c>*.</c> se escribe <c>wildcard.</c> completo y no <c>*.</c>, porque <c>*</c> no es un nombre de

    /// archivo válido en ningún sistema donde corra el Agente.

    /// </para>

    /// </summary>

    public static string NameFor(string certificatePem)

    {

        // The certificate is disposed here; only the derived string leaves the method.
        using var certificate = X509Certificate2.CreateFromPem(certificatePem);

        return NameFor(certificate);
    }



    public static string NameFor(X509Certificate2 certificate)

    {

        // CN is tried first, then the first DNS SAN, then the first IP SAN; a certificate with
        // none of these is rejected instead of being given a made-up name.
        var name = CommonNameOf(certificate) ?? FirstSubjectAlternativeNameOf(certificate) ?? FirstAddressOf(certificate)

            ?? throw new TargetOperationFailedException(
                "certificate-has-no-name",
                "El certificado no declara ningún nombre (ni CN ni SAN), así que no hay de dónde sacar el nombre " +
                "del archivo. Declará una ruta explícita para este destino.");



        // Una IPv6 lleva ':', que no sirve en un nombre de archivo: se escribe con '_' en su lugar.
        var address = Ipv6(name.Trim());
        // Example: 2001:db8::1 becomes 2001_db8__1. IPv4 addresses fall through and keep their
        // dots, which pass the character check.
        if (address is not null)
        {
            return address.ToString().Replace(':', '_');
        }
        // Example: "*.Example.com." becomes "wildcard.example.com".
        var normalized = name.Trim().TrimEnd('.').ToLowerInvariant();

        if (normalized.StartsWith(WildcardPrefix, StringComparison.Ordinal))

        {

            normalized = WildcardSpelledOut + normalized[WildcardPrefix.Length..];

        }



        // No se sanea en silencio: dos nombres distintos no pueden terminar en el mismo archivo sin que el segundo
        // despliegue pise el primero.
        if (normalized.Length == 0 || !normalized.All(
            c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'))

        {

            // A '*' anywhere except the leading "*." also ends up here.
            throw new TargetOperationFailedException(
                "certificate-name-not-a-filename",
                $"El nombre '{name}' del certificado no se puede usar como nombre de archivo: sólo se admiten " +
                "letras, dígitos, puntos y guiones, con el comodín únicamente como prefijo '*.'. No se sanea porque " +
                "dos nombres distintos podrían terminar en el mismo archivo.");

        }



        return normalized;
    }



    private static string? CommonNameOf(X509Certificate2 certificate) =>

        certificate.SubjectName.EnumerateRelativeDistinguishedNames()

            .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")

            .Select(rdn => rdn.GetSingleElementValue())

            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));



    private static string? FirstAddressOf(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(ext => ext.EnumerateIPAddresses())
            .Select(ip => ip.ToString())
            .FirstOrDefault();

    /// <summary>
    /// The character check comes before parsing, so a DNS name such as "dead:beef" with no other
    /// letters could parse as IPv6; anything else with a ':' is left to the filename check.
    /// </summary>
    private static IPAddress? Ipv6(string texto) =>
        texto.Contains(':', StringComparison.Ordinal)
            && texto.All(c => char.IsAsciiHexDigit(c) || c == ':')
            && IPAddress.TryParse(texto, out var address)
                ? address
                : null;

    private static string? FirstSubjectAlternativeNameOf(X509Certificate2 certificate) =>

        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()

            .SelectMany(ext => ext.EnumerateDnsNames())

            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));



    /// <summary>

    /// Las rutas donde se escriben el certificado y la llave: las que declara la conexión o, si no declara

    /// ninguna, las que elige Orbit.

    /// </summary>

    /// <param name="connection">La conexión declarada.</param>

    /// <param name="canonicalName">

    /// El nombre que Orbit va a escribir. Nunca es vacío: viene de <see cref="NameFor(X509Certificate2)"/>, que ya

    /// rechaza un certificado sin ningún nombre.

    /// </param>

    /// <param name="combinedBundle">

    /// Si la llave va en el mismo archivo que el certificado, de modo que se escribe uno solo.

    /// </param>

    /// <returns>

    /// Los archivos a escribir. En el modo canónico el certificado queda en el directorio de certificados como

    /// <c>nombre.pem</c> y la llave en el de llaves como <c>nombre.key</c>; <c>ChainPath</c> queda vacío.

    /// </returns>

    public static CertificateFileSet Resolve(
        FileReloadConnection connection, string canonicalName, bool combinedBundle = false)

    {

        // Lo declarado manda: los nombres siguen siendo de quien eligió la ruta.

        if (!connection.UsesCanonicalPaths)

        {

            // In declared mode CertPath itself is not checked here; only a missing key is
            // rejected.
            if (string.IsNullOrWhiteSpace(connection.KeyPath))

            {
                throw new TargetOperationFailedException(
                    "key-path-missing",
                    "El destino declara certPath pero no keyPath. Media configuración termina con el certificado " +
                    "en un lado y la llave en otro: declará los dos, o dejá los dos vacíos para que los elija el producto.");
            }



            return new CertificateFileSet(connection.CertPath, connection.KeyPath, connection.ChainPath, IsCanonical: false);

        }



        // In canonical mode a declared key path is treated as half a configuration rather than
        // being silently ignored.
        if (!string.IsNullOrWhiteSpace(connection.KeyPath))

        {
            throw new TargetOperationFailedException(
                "cert-path-missing",
                "El destino declara keyPath pero no certPath. Media configuración termina con la llave en un " +
                "lado y el certificado en otro: declará los dos, o dejá los dos vacíos para que los elija el producto.");
        }



        if (string.IsNullOrWhiteSpace(canonicalName))

        {

            throw new TargetOperationFailedException(
                "canonical-name-empty",
                "El nombre canónico llegó vacío: sin él, el archivo se escribiría con la extensión pelada y ningún " +
                "nombre. NameFor ya rechaza un certificado sin nombre; algo llamó a Resolve sin pasar por ahí.");

        }



        var certDirectory = Directory(connection.CertDirectory, DefaultCertDirectory);
        // Paths are joined with '/', so they are POSIX-style. Example: the name example.com gives
        // /etc/orbit/certs/example.com.pem.
        var certPath = $"{certDirectory}/{canonicalName}.pem";



        // Con el bundle la llave va en el mismo archivo que el certificado.
        if (combinedBundle)

        {

            // Cert and key share one path, so a single file is written.
            return new CertificateFileSet(certPath, certPath, ChainPath: null, IsCanonical: true);

        }



        var keyDirectory = Directory(connection.KeyDirectory, DefaultKeyDirectory);

        return new CertificateFileSet(certPath, $"{keyDirectory}/{canonicalName}.key", ChainPath: null, IsCanonical: true);
    }



    /// <summary>
    /// Trailing slashes are trimmed so the join does not give "//". Example: "/srv/tls/" becomes
    /// "/srv/tls".
    /// </summary>
    public static string Directory(string? declared, string fallback) =>

        string.IsNullOrWhiteSpace(declared) ? fallback : declared.Trim().TrimEnd('/');


}
/// <summary>El archivo de configuración y la línea donde empieza el bloque que se va a escribir.</summary>

public sealed record BloqueAEscribir(string ConfigFile, int ConfigLine);
