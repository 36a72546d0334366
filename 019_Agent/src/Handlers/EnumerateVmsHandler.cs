using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>
/// enumerateVms: la conexión <c>hypervisor-conn:&lt;ConnectionName&gt;</c> del vault, el cliente cuyo
/// <see cref="IHypervisorClient.TypeCode"/> es el del comando y su lista de <c>DiscoveredVmInfo</c> en los datos.
/// Un fallo con causa definida del cliente (<see cref="HypervisorFailureException"/>) contesta su código.
/// </summary>
public sealed class EnumerateVmsHandler(IEnumerable<IHypervisorClient> clients, ISecretStore vault)
{
    public const string TipoDesconocido = "HYPERVISOR_TYPE_UNSUPPORTED";
    public const string SinConexion = "HYPERVISOR_CONNECTION_NOT_FOUND";
    public const string ConexionInvalida = "HYPERVISOR_CONNECTION_INVALID";

    public async Task<AgentCommandResult> HandleAsync(EnumerateVmsCommand cmd, CancellationToken ct)
    {
        var cliente = clients.FirstOrDefault(c => string.Equals(c.TypeCode, cmd.TypeCode, StringComparison.OrdinalIgnoreCase));
        if (cliente is null) return AgentCommandResult.Fail(TipoDesconocido);

        string json;
        try { json = await vault.ResolveAsync("hypervisor-conn:" + cmd.ConnectionName, ct); }
        catch (KeyNotFoundException) { return AgentCommandResult.Fail(SinConexion); }
        if (Conexion(json) is not { } conexion) return AgentCommandResult.Fail(ConexionInvalida);

        try
        {
            var vms = await cliente.EnumerateAsync(conexion, ct);
            return AgentCommandResult.Ok() with { Data = JsonSerializer.SerializeToElement(vms) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HypervisorFailureException ex) { return AgentCommandResult.Fail(ex.Codigo); }
        catch (Exception ex) { return AgentCommandResult.Fail(DeployCertificateHandler.TokenDe(ex)); }
    }

    /// <summary>Los campos de la conexión; el puerto puede venir como número o como texto.</summary>
    private static HypervisorConnectionInfo? Conexion(string json)
    {
        try
        {
            var raiz = JsonNode.Parse(json) as JsonObject;
            string? Texto(string campo) => raiz?[campo] is JsonValue v ? v.ToString() : null;
            return Texto("Host") is { Length: > 0 } host && Texto("Username") is { } usuario && Texto("Password") is { } clave
                ? new HypervisorConnectionInfo(host, Texto("Port"), usuario, clave, Texto("ManagementCertThumbprint"))
                : null;
        }
        catch (JsonException) { return null; }
    }
}
