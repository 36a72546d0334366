namespace ControlPlane.Core.Contracts;

/// <summary>
/// A qué inquilino, agente y tipo de destino se dirige una operación.
/// </summary>
public readonly record struct TargetRoute(long TenantId, string AgentId, string TargetType);
