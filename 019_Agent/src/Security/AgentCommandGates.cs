namespace Agent.Security;

/// <summary>
/// Los candados que comparten todos los caminos por los que llegan comandos firmados (la cola sin
/// conexión y el envío directo del hub): <see cref="Execution"/> deja correr de a uno los comandos que
/// modifican el Satellite, <see cref="Ledger"/> protege el libro de entregas y <see cref="Running"/>
/// guarda, por hash de la clave de idempotencia, la ejecución en curso que espera una repetición.
/// </summary>
public sealed class AgentCommandGates
{
    public SemaphoreSlim Execution { get; } = new(1, 1);

    public SemaphoreSlim Ledger { get; } = new(1, 1);

    /// <summary>Se usa con <c>lock</c> sobre la propia colección.</summary>
    public Dictionary<string, Task> Running { get; } = new(StringComparer.Ordinal);
}
