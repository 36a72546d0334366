using System.Text.Json;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

// Las consultas de solo lectura sobre un destino: la prueba de conexión, el descubrimiento de sus sitios
// y la lista de sus endpoints. Cada una lee el vault dentro de un préstamo y contesta con sus datos en
// AgentCommandResult.Data; un tipo de destino que no sabe hacerla contesta su código *_UNSUPPORTED.

/// <summary>testConn: el <see cref="IConnectionTester"/> del instalador; el <see cref="ConnectionTestResult"/> va en los datos.</summary>
public sealed class TestTargetConnectionHandler(IEnumerable<ITargetInstaller> installers, SecretLeaseBroker leases)
{
    public const string SinProbador = "TARGET_CONNECTION_TEST_UNSUPPORTED";

    public async Task<AgentCommandResult> HandleAsync(TestTargetConnectionCommand cmd, CancellationToken ct)
    {
        if (Destinos.Instalador(installers, cmd.TargetType) is not IConnectionTester probador)
            return AgentCommandResult.Fail(SinProbador);
        try
        {
            using var lease = leases.Open(cmd.TargetType, cmd.SiteName, "test-connection");
            var prueba = await probador.TestAsync(new ConnectionTestTarget(cmd.SiteName, cmd.Hostname, cmd.Port) { Site = cmd.Site }, ct);
            // Si no pasó, el error es lo que dijo el instalador; los datos llevan la prueba entera.
            var resultado = prueba.Ok
                ? AgentCommandResult.Ok()
                : AgentCommandResult.Fail(string.IsNullOrWhiteSpace(prueba.Message) ? ConnectionTestTokens.PruebaFallida : prueba.Message);
            return resultado with { Data = JsonSerializer.SerializeToElement(prueba) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentCommandResult.Fail(DeployCertificateHandler.TokenDe(ex));
        }
    }
}

/// <summary>discoverTarget: el <see cref="ITargetDiscoverer"/> del tipo; el <see cref="DiscoveryReport"/> va en los datos.</summary>
public sealed class DiscoverTargetHandler(IEnumerable<ITargetDiscoverer> discoverers, SecretLeaseBroker leases)
{
    public const string SinDescubridor = "TARGET_DISCOVERY_UNSUPPORTED";

    public async Task<AgentCommandResult> HandleAsync(DiscoverTargetCommand cmd, CancellationToken ct)
    {
        var binding = cmd.Binding;
        var descubridor = discoverers.FirstOrDefault(d =>
            string.Equals(d.TargetType, binding.TargetType, StringComparison.OrdinalIgnoreCase));
        if (descubridor is null) return AgentCommandResult.Fail(SinDescubridor);
        try
        {
            using var lease = leases.Open(binding.TargetType, binding.SiteName, "discover");
            var informe = await descubridor.DiscoverAsync(binding, ct);
            return AgentCommandResult.Ok() with { Data = JsonSerializer.SerializeToElement(informe) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentCommandResult.Fail(DeployCertificateHandler.TokenDe(ex));
        }
    }
}

/// <summary>enumerateEndpoints: el <see cref="ITargetEndpointEnumerator"/> del instalador; la lista de <see cref="EnumeratedTargetEndpoint"/> va en los datos.</summary>
public sealed class EnumerateTargetEndpointsHandler(IEnumerable<ITargetInstaller> installers, SecretLeaseBroker leases)
{
    public const string SinEnumerador = "TARGET_ENDPOINT_ENUMERATION_UNSUPPORTED";

    public async Task<AgentCommandResult> HandleAsync(EnumerateTargetEndpointsCommand cmd, CancellationToken ct)
    {
        if (Destinos.Instalador(installers, cmd.TargetType) is not ITargetEndpointEnumerator enumerador)
            return AgentCommandResult.Fail(SinEnumerador);
        try
        {
            using var lease = leases.Open(cmd.TargetType, cmd.TargetName ?? cmd.Hostname, "enumerate-endpoints");
            var endpoints = await enumerador.EnumerateEndpointsAsync(new TargetEndpointQuery(cmd.Hostname, cmd.Port, cmd.TargetName ?? ""), ct);
            return AgentCommandResult.Ok() with { Data = JsonSerializer.SerializeToElement(endpoints) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentCommandResult.Fail(DeployCertificateHandler.TokenDe(ex));
        }
    }
}

internal static class Destinos
{
    /// <summary>El instalador de ese tipo de destino, sin distinguir mayúsculas (como <see cref="ReleaseSiteHandler"/>).</summary>
    public static ITargetInstaller? Instalador(IEnumerable<ITargetInstaller> installers, string targetType) =>
        installers.FirstOrDefault(i => string.Equals(i.TargetType, targetType, StringComparison.OrdinalIgnoreCase));
}
