namespace Agent.Installers.Kubernetes;

/// <summary>
/// Lo que el descubridor le pide al clúster: los Ingress de un namespace, o de todos si <c>ns</c> es null.
/// </summary>
public interface IKubernetesClient
{
    Task<IReadOnlyList<KubernetesIngress>> ListIngressesAsync(KubernetesConnection conn, string? ns, CancellationToken ct);
}
