namespace Agent.Installers.Kubernetes;

/// <summary>
/// Lo que hace falta escribir en la sección <c>tls:</c> o <c>rules:</c> del Ingress de la
/// aplicación, para que el controlador de Kubernetes presente a los hosts de la instancia el
/// certificado del agente.
/// </summary>
public sealed record KubernetesIngress(
    string Name,
    string Namespace,
    IReadOnlyList<string> RuleHosts,
    string TlsSecretName,
    IReadOnlyList<string> TlsHosts,
    IReadOnlyList<KubernetesTlsDelIngress>? BloquesTls = null,
    IReadOnlyList<string>? Direcciones = null);

/// <summary>
/// Un bloque de la sección <c>tls:</c> del Ingress: el Secret y los hosts que cubre.
/// </summary>
public sealed record KubernetesTlsDelIngress(string? SecretName, IReadOnlyList<string> Hosts);
