namespace Agent.Installers.Kubernetes;

/// <summary>
/// El destino de Kubernetes una vez despachado: el namespace concreto con el que se hablará,
/// el Secret en que se escribe el certificado y el Ingress que hay que tocar.
/// </summary>
public sealed record KubernetesDestino(
    string Namespace,
    string SecretName,
    string IngressName,
    bool HabiaQueAsociar,
    bool ElOperadorFijoElSecret
);
