using System.Text.Json.Serialization;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Todo lo que hace falta para hablar con el cluster, salvo el Ingress.
/// </summary>
public sealed record KubernetesConnection
{
    /// <summary>El namespace por omisión.</summary>
    public const string NamespacePorOmision = "default";

    /// <summary>
    /// Nothing is validated here: a blank namespace is defaulted later, and a blank Secret name
    /// only fails when SecretResuelto is read.
    /// </summary>
    public KubernetesConnection(string ApiServerUrl, string Namespace, string SecretName, string Token,
                                string? CaCertPem = null)
    {
        this.ApiServerUrl = ApiServerUrl;
        this.Namespace = Namespace;
        this.SecretName = SecretName;
        this.Token = Token;
        this.CaCertPem = CaCertPem;
    }

    /// <summary>La URL del apiserver del cluster.</summary>
    public string ApiServerUrl { get; init; }

    /// <summary>Dónde se crea el Secret. Si viene en blanco se usa <see cref="NamespacePorOmision"/>.</summary>
    public string Namespace { get; init; }

    /// <summary>El Secret en el que se escribe el certificado.</summary>
    public string SecretName { get; init; }

    /// <summary>El token con el que se habla con el apiserver.</summary>
    public string Token { get; init; }

    /// <summary>La AC que firmó el certificado de este cluster, en PEM.</summary>
    public string? CaCertPem { get; init; }

    /// <summary>
    /// Excluded from JSON, so this value is lost on a serialize/deserialize round trip.
    /// </summary>
    [JsonIgnore]
    public string? AmbitoDelRespaldo { get; init; }

    /// <summary>El <see cref="Namespace"/> con la omisión aplicada.</summary>
    public string NamespaceEfectivo => string.IsNullOrWhiteSpace(Namespace) ? NamespacePorOmision : Namespace;

    /// <summary>El <see cref="SecretName"/>, que tiene que estar ya resuelto.</summary>
    public string SecretResuelto => string.IsNullOrWhiteSpace(SecretName)
        ? throw new InvalidOperationException(
            "Se intentó operar sobre un Secret de Kubernetes sin nombre. El nombre lo pone el operador o lo deriva el producto del host del destino; ninguno de los dos pasó.")
        : SecretName;

    /// <summary>
    /// El nombre por omisión del Secret, derivado del host — en minúsculas,
    /// solo letras, números y guiones, sin guiones al borde ni seguidos.
    /// </summary>
    public static string SecretPorOmision(string? host)
    {
        var derivado = new System.Text.StringBuilder();
        // Starting as true keeps a leading separator from emitting a hyphen, and each run of
        // separators yields at most one hyphen.
        var ultimoFueGuion = true;
        var hostNormalizado = (host ?? string.Empty).Trim().ToLowerInvariant();

        foreach (var c in hostNormalizado)
        {
            // Only ASCII letters and digits survive, so any other character, accented ones
            // included, acts as a separator.
            if (char.IsAsciiLetterOrDigit(c))
            {
                derivado.Append(c);
                ultimoFueGuion = false;
            }
            else if (!ultimoFueGuion)
            {
                derivado.Append('-');
                ultimoFueGuion = true;
            }
        }

        // Trimming the trailing hyphen gives "  Api.Example.com " → "orbit-api-example-com"; a
        // null, blank or all-symbol host falls back to "orbit-tls".
        var recortado = derivado.ToString().Trim('-');
        return "orbit-" + (recortado.Length == 0 ? "tls" : recortado);
    }

    /// <summary>
    /// Same order as the constructor; AmbitoDelRespaldo is not included.
    /// </summary>
    public void Deconstruct(out string ApiServerUrl, out string Namespace, out string SecretName, out string Token,
                            out string? CaCertPem)
    {
        ApiServerUrl = this.ApiServerUrl;
        Namespace = this.Namespace;
        SecretName = this.SecretName;
        Token = this.Token;
        CaCertPem = this.CaCertPem;
    }
}
