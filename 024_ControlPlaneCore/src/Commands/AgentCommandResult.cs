using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Commands;

/// <summary>
/// Lo que el agente contesta a un comando: si salió bien, el código del error cuando no, los pasos que
/// corrió y, en los comandos que responden con datos (el CSR, el informe de descubrimiento, la lista de
/// endpoints o de VMs, el resultado de la prueba de conexión…), esos datos como JSON.
/// </summary>
public sealed record AgentCommandResult(bool Success, string? Error, IReadOnlyList<AgentStepResult> Steps)
{
    /// <summary>Los datos con que responde el comando; no viaja cuando no hay.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Data { get; init; }

    public static AgentCommandResult Ok(params AgentStepResult[] steps) => new(true, null, steps);

    public static AgentCommandResult Fail(string error, params AgentStepResult[] steps) => new(false, error, steps);
}
