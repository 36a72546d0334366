namespace Agent.Installers.Kubernetes;

/// <summary>Bloque TLS de un Ingress concreto: nombre del Ingress, secreto con los certificados y hosts cubiertos.</summary>
public sealed record KubernetesIngressTls(string IngressName, string SecretName, IReadOnlyList<string> Hosts);
