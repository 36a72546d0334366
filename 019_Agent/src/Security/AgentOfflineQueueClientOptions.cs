namespace Agent.Security;

/// <summary>
/// La cola sin conexión del agente (<c>Agent:OfflineQueue</c> en la configuración): cuántos comandos
/// guarda entre bandeja de entrada y de salida, cada cuánto consulta al gateway, cuántos pide por vez
/// (el gateway nunca presta más de 100) y cada cuánto renueva el préstamo del comando que está corriendo.
/// </summary>
public sealed class AgentOfflineQueueClientOptions
{
    public int Capacity { get; set; } = 256;

    public int PollSeconds { get; set; } = 5;

    public int BatchSize { get; set; } = 25;

    public int LeaseRenewalSeconds { get; set; } = 30;
}
