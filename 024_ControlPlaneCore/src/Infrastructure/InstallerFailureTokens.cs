using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Infrastructure;

/// <summary>
/// Vocabulario público del instalador de agentes.
///
/// Un fallo lleva al operador a un lugar del plano —la identidad del host, la
/// de la credencial, el listener del balanceador— y por eso el código es
/// estable y el mensaje humano no: arreglarlo no puede obligar a romper quien
/// pregunte por el código (la página, un correo ya mandado).
/// </summary>
public static class InstallerFailureTokens
{
    /// <summary>
    /// These string values are the public contract; renaming a value breaks anything that already
    /// compares against it, even if the constant name stays.
    /// </summary>
    public const string SinConexion = "installer-connection-failed";
    public const string TiempoAgotado = "installer-timeout";
    public const string EntradaSalida = "installer-io-failed";
    public const string Http = "installer-http-failed";
    public const string Tls = "installer-tls-handshake-failed";
    public const string SinPermiso = "installer-access-denied";
    public const string HuellaDelHostDistinta = "installer-host-key-mismatch";
    public const string RespuestaInesperada = "installer-unexpected-response";
    public const string Criptografia = "installer-crypto-failed";
    public const string Cancelada = "installer-cancelled";
    public const string PlataformaNoSoportada = "installer-platform-unsupported";
    public const string CredencialIlegible = "installer-credential-unreadable";
    public const string ClaveNegada = "installer-secret-lease-denied";
    public const string Fallo = "installer-failed";

    /// <summary>
    /// El código que corresponde a una excepción.
    ///
    /// Recorre el árbol de clases: los tipos de SSH envuelven su causa —la
    /// librería la deja en <c>InnerException</c>— y el que llega a la página
    /// es el contenedor; sin recorrer no se sabía si el host no respondía o
    /// si la huella no era la del instalado.
    /// </summary>
    public static string De(Exception excepcion)
    {
        // A null argument throws instead of falling through to Fallo.
        ArgumentNullException.ThrowIfNull(excepcion);

        // Un timeout de red sale envuelto en cancelación, y al operador de
        // arriba le interesa que se le acabó el tiempo, no que le cancelaron.
        if (excepcion is OperationCanceledException && excepcion.InnerException is TimeoutException)
        {
            // Must run before the class walk: OperationCanceledException is itself in the table as
            // Cancelada and would win otherwise.
            return TiempoAgotado;
        }

        // Una huella que nadie conoce también trae excepción interior: es el
        // sondeo del agente supervisor sobre un host al que todavía no se
        // alcanza, y aquella clase de fallo no lleva nada más que contar.
        if (excepcion is SshHostKeyMismatchException { PresentedFingerprint: null } sinHuella
            && sinHuella.InnerException is { } interior)
        {
            // Recursion applies every rule to the inner exception, so a SocketException inside
            // gives installer-connection-failed. A mismatch that does carry a fingerprint skips
            // this and maps to HuellaDelHostDistinta.
            return De(interior);
        }

        // Walks from the most derived type to its bases and the first hit wins:
        // TaskCanceledException matches its own entry, and an unlisted subclass of IOException
        // yields installer-io-failed.
        for (var clase = excepcion.GetType(); clase is not null; clase = clase.BaseType)
        {
            // Keyed by the short Name, not the full name, so same-named classes in any namespace
            // share a code, and DeLaClase can match a bare class string.
            if (PorClase.TryGetValue(clase.Name, out var codigo))
            {
                return codigo;
            }
        }

        // Reached when no type in the chain, up to System.Exception, is listed.
        return Fallo;
    }

    /// <summary>
    /// El código de una clase de excepción.
    ///
    /// Para las ramas que ya no tienen el objeto: un paso corre en otro nodo y
    /// lo que vuelve es la clase como cadena, no la excepción.
    /// </summary>
    public static string DeLaClase(string clase)
        => PorClase.GetValueOrDefault(clase, Fallo);

    /// <summary>
    /// Ordinal keys must match the class name's exact case. Several classes may share one code.
    /// </summary>
    private static readonly Dictionary<string, string> PorClase = new(StringComparer.Ordinal)
    {
        ["SocketException"] = SinConexion,
        ["TimeoutException"] = TiempoAgotado,
        ["IOException"] = EntradaSalida,
        ["HttpRequestException"] = Http,
        ["AuthenticationException"] = Tls,
        ["UnauthorizedAccessException"] = SinPermiso,
        ["SshHostKeyMismatchException"] = HuellaDelHostDistinta,
        ["WsManCertificateMismatchException"] = HuellaDelHostDistinta,
        ["JsonException"] = RespuestaInesperada,
        ["XmlException"] = RespuestaInesperada,
        ["FormatException"] = RespuestaInesperada,
        ["CryptographicException"] = Criptografia,
        ["OperationCanceledException"] = Cancelada,
        ["TaskCanceledException"] = Cancelada,
        ["PlatformNotSupportedException"] = PlataformaNoSoportada,
        ["CredentialEnvelopeException"] = CredencialIlegible,
        ["SecretLeaseDeniedException"] = ClaveNegada,

        // El sondeo también corre sobre SSH (→ Ssh*).
        ["SshAuthenticationException"] = SinPermiso,
        ["SshConnectionException"] = SinConexion,
        ["SshOperationTimeoutException"] = TiempoAgotado,
    };
}
