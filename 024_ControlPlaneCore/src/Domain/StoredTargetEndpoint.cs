namespace ControlPlane.Core.Domain;

/// <summary>
/// El punto de red y el sitio que eligió el operador, tal como
/// están guardados en <c>target_endpoints</c>.
/// </summary>
/// <param name="Hostname">El nombre del equipo.</param>
/// <param name="Port">El puerto.</param>
/// <param name="SiteName">El nombre del sitio.</param>
public sealed record StoredTargetEndpoint(
    string Hostname,
    int Port,
    string SiteName);
