using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Conexión al clúster. El kubeconfig se carga DESDE EL VAULT (vía lease), jamás es ruta en claro.
/// Canal: HttpClient puro contra la API de Kubernetes (/apis/networking.k8s.io/v1/ingresses).
/// </summary>
public sealed class KubernetesConnection
{
    /// <summary>Servidor del clúster (https://host:puerto). De él el Controller deriva la URL de la API.</summary>
    public string Servidor { get; init; } = "";
    /// <summary>SHA256 del certificado del API server (hex de 64), para anclar sin CA adicional.</summary>
    public string HuellaServidor { get; init; } = "";
    /// <summary>Token de service-account (via lease).</summary>
    public string Token { get; init; } = "";
    /// <summary>Espacio de nombres a inventariar. Vacío = todos.</summary>
    public string? Namespace { get; init; }
}

/// <summary>Representación neutra de un Ingress (lo que interesa para el alta/afiliación del sitio).</summary>
public sealed record KubernetesIngress(
    string Namespace,
    string Name,
    IReadOnlyList<KubernetesTlsDelIngress> BloquesTls,     // bloques spec.tls (hosts cubiertos + secreto)
    IReadOnlyList<string> RuleHosts);

/// <summary>Bloque spec.tls: qué hosts cubre y en qué secreto están los certificados.</summary>
public sealed record KubernetesTlsDelIngress(string SecretName, IReadOnlyList<string> Hosts);

public interface IKubernetesClient
{
    Task<IReadOnlyList<KubernetesIngress>> ListIngressesAsync(KubernetesConnection conn, string? ns, CancellationToken ct);
}

/// <summary>Cliente HTTP directo contra la API de Kubernetes. Sin agente remoto: el Controller habla con cada clúster.</summary>
public sealed class KubernetesHttpClient : IKubernetesClient
{
    public async Task<IReadOnlyList<KubernetesIngress>> ListIngressesAsync(KubernetesConnection conn, string? ns, CancellationToken ct)
    {
        HttpClient http = CrearCliente(conn);
        string path = string.IsNullOrWhiteSpace(ns)
            ? "/apis/networking.k8s.io/v1/ingresses"                 // todos los namespaces
            : $"/apis/networking.k8s.io/v1/namespaces/{Uri.EscapeDataString(ns)}/ingresses";
        using HttpResponseMessage resp = await http.GetAsync(path, ct);
        // A 403 gets its own message because it means the token lacks list permission on
        // Ingresses, not that the cluster is unreachable.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("El token del kubeconfig no tiene permiso para listar Ingresses.");
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API de Kubernetes respondió {(int)resp.StatusCode} al listar Ingresses.");

        using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var lista = new List<KubernetesIngress>();
        // A body without "items" yields an empty list rather than an error.
        if (!json.RootElement.TryGetProperty("items", out var items)) return lista;

        foreach (JsonElement item in items.EnumerateArray())
        {
            // Every item must carry metadata and a name; GetProperty throws if either is absent.
            var meta = item.GetProperty("metadata");
            string nombre = meta.GetProperty("name").GetString() ?? "";
            string espacio = meta.TryGetProperty("namespace", out var ns2) ? ns2.GetString() ?? "" : "";
            // An item without spec is skipped entirely, so it never reaches the caller.
            if (!item.TryGetProperty("spec", out var spec)) continue;

            // bloques spec.tls
            var tls = new List<KubernetesTlsDelIngress>();
            if (spec.TryGetProperty("tls", out var tlsArr))
                foreach (JsonElement b in tlsArr.EnumerateArray())
                {
                    // A block without secretName keeps an empty string, not null, so the
                    // discoverer still tags those hosts with a secret attribute.
                    string secreto = b.TryGetProperty("secretName", out var s) ? s.GetString() ?? "" : "";
                    var hosts = HostsDe(b);
                    // Blocks with no usable hosts are dropped; null and empty host entries were
                    // already filtered by HostsDe.
                    if (hosts.Count > 0) tls.Add(new KubernetesTlsDelIngress(secreto, hosts));
                }

            // spec.rules[].host
            var reglas = new List<string>();
            if (spec.TryGetProperty("rules", out var rulesArr))
                foreach (JsonElement r in rulesArr.EnumerateArray())
                    if (r.TryGetProperty("host", out var h) && h.GetString() is { } hs && hs.Length > 0)
                        reglas.Add(hs);

            lista.Add(new KubernetesIngress(espacio, nombre, tls, reglas));
        }
        return lista;
    }

    private static List<string> HostsDe(JsonElement bloque)
    {
        var outH = new List<string>();
        if (bloque.TryGetProperty("hosts", out var hs))
            foreach (JsonElement h in hs.EnumerateArray())
                if (h.GetString() is { Length: > 0 } s) outH.Add(s);
        return outH;
    }

    private static HttpClient CrearCliente(KubernetesConnection conn)
    {
        // HandlerAnclado always returns a handler here, so the plain HttpClientHandler fallback is
        // never reached by the shown code.
        HttpMessageHandler handler = HandlerAnclado(conn.HuellaServidor) as HttpMessageHandler
                                  ?? new HttpClientHandler();
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Add("User-Agent", "DALBEREN-Inventory/0.1");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", conn.Token);
        // Relative API paths are resolved against this base, so Servidor must be an absolute URI
        // or the Uri constructor throws.
        http.BaseAddress = new Uri(conn.Servidor);
        return http;
    }

    /// <summary>
    /// Manejador que ancla el certificado del API server de Kubernetes por huella digital
    /// SHA256 en vez de confiar en la CA del sistema. Mismo modelo que el resto de la plataforma
    /// (agentes con certificado autofirmado): el pin impide MITM sin depender de una CA pública.
    /// El validador de huella sólo se asigna una vez que el handler está construido.
    /// </summary>
    private static object? HandlerAnclado(string huellaHex)
    {
        var anclaje = new PinServidorKubernetes(huellaHex);
        return new HttpClientHandler { ServerCertificateCustomValidationCallback = anclaje.Validar };
    }

    /// <summary>Valida el certificado del API server comparando su SHA256 con la huella esperada (constante).</summary>
    private sealed class PinServidorKubernetes
    {
        private readonly byte[] _esperada;
        public PinServidorKubernetes(string huellaHex)
            => _esperada = Convert.FromHexString(huellaHex.Replace(":", string.Empty).Trim());

        public bool Validar(HttpRequestMessage mensaje, X509Certificate2? certificado, X509Chain? cadena, SslPolicyErrors errores)
        {
            // The pin replaces chain validation: SslPolicyErrors are ignored, and only the SHA256
            // of the leaf certificate's raw DER bytes decides.
            if (certificado is null) return false;
            byte[] calculada = SHA256.HashData(certificado.RawData);
            // FixedTimeEquals keeps the comparison time independent of where the bytes differ; the
            // length check rejects a pin that is not 32 bytes.
            return calculada.Length == _esperada.Length && CryptographicOperations.FixedTimeEquals(calculada, _esperada);
        }
    }
}
