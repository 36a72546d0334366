using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Inventario de Ingresses del clúster (API de Kubernetes, namespaceado). Cada host cubierto por un bloque
/// spec.tls se informa con su secretName; los hosts de reglas sin TLS se informan sin secreto.
/// Cada host se publica como sitio propio en el puerto 443. El namespace queda como atributo del sitio.
/// </summary>
public sealed class KubernetesTargetDiscoverer : ITargetDiscoverer
{
    private IKubernetesClient _client;
    private IPluginVault _vault;

    public const int MaxSitios = 2000;

    public KubernetesTargetDiscoverer(IKubernetesClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "Kubernetes";

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // The vault entry is keyed per site as "kubernetes-conn:" plus the binding's site name; a
        // JSON "null" payload raises the error below.
        KubernetesConnection conn = JsonSerializer.Deserialize<KubernetesConnection>(
            await _vault.Lease.ReadAsync("kubernetes-conn:" + binding.SiteName, ct), JsonOpts)
            ?? throw new InvalidOperationException("Conexión Kubernetes inválida en el vault.");
        // Whitespace-only namespaces count as "all namespaces", matching the client's own
        // IsNullOrWhiteSpace check.
        string? ns = string.IsNullOrWhiteSpace(conn.Namespace) ? null : conn.Namespace.Trim();

        IReadOnlyList<KubernetesIngress> ingresses = await _client.ListIngressesAsync(conn, ns, ct);

        var sitios = new List<DiscoveredVirtualHost>();

        foreach (KubernetesIngress ing in ingresses)
        {
            // Los hosts cubiertos por algún bloque spec.tls (con su secreto); un bloque puede traer varios hosts: se aplanan
            var conTls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Hosts listed in several TLS blocks are reported once per block, each with that
            // block's secret; the set only suppresses them among rule hosts.
            foreach (KubernetesTlsDelIngress bloque in ing.BloquesTls ?? Array.Empty<KubernetesTlsDelIngress>())
            {
                foreach (string h in bloque.Hosts)
                {
                    conTls.Add(h);
                    Detectar(h, ing.Namespace, bloque.SecretName, ref sitios);
                }
            }
            // ... y los hosts de reglas sin TLS
            foreach (string h in ing.RuleHosts.Where(h => !conTls.Contains(h)))
                Detectar(h, ing.Namespace, null, ref sitios);
        }

        // The cap is applied after all hosts are collected, so with 2500 hosts the last 500 in API
        // order are dropped.
        return new DiscoveryReport(null, [], [.. sitios.Take(MaxSitios)]);
    }

    private void Detectar(string host, string espacio, string? secreto, ref List<DiscoveredVirtualHost> sitios)
    {
        var attrs = new Dictionary<string, string>(StringComparer.Ordinal) { ["namespace"] = espacio };
        if (secreto is not null)
            attrs["secretName"] = secreto;
        // Si la ubicación no es admisible para este tipo de destino, el host se omite.
        if (UbicacionDelSitio.MotivoDelComando(TargetType, attrs) is not null) return;
        // Sitio propio en 443: el nombre se fija sólo si es un nombre de sitio válido.
        string? nombre = NombreDeSitio.Motivo(host, 443, TargetType) is null ? host : null;
        sitios.Add(new DiscoveredVirtualHost(nombre, 443, Array.Empty<string>(), null, null, attrs));
    }
}
