namespace Agent.Installers.Kubernetes;

/// <summary>
/// Lo que se comprueba en el cluster antes de confirmar que un despliegue de Kubernetes va a
/// llegar a buen puerto.
/// </summary>
public sealed record PruebaDePermisos(
    string Namespace,
    string Secreto,
    string Ingress,
    bool HayQueAsociar,
    bool SecretoPorCrear,
    bool ListaEnElCluster);
