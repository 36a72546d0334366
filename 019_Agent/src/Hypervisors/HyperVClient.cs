using System.ComponentModel;
using System.Diagnostics;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>
/// Descubrimiento de máquinas virtuales del Hyper-V <b>de esta misma máquina</b> (la rama de Windows): el mismo
/// guion que <see cref="HyperVWinRmClient"/> manda por WS-Man, corrido aquí con <c>powershell.exe</c> con la
/// cuenta del Agente. La conexión no se usa: el host es el propio.
/// </summary>
public sealed class HyperVClient : IHypervisorClient
{
    public string TypeCode => "HyperV";

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo connection, CancellationToken ct)
    {
        var inicio = new ProcessStartInfo("powershell.exe",
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", "-"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        Process proceso;
        try { proceso = Process.Start(inicio) ?? throw new Win32Exception("powershell.exe no arrancó."); }
        catch (Win32Exception)
        {
            // Sin PowerShell no hay cmdlets de Hyper-V que correr.
            throw new HypervisorFailureException(HyperVWinRmClient.RolAusente);
        }
        using (proceso)
        {
            // Cancelar mata el guion, para que no siga corriendo sin nadie que lo espere.
            using var alCancelar = ct.Register(() => { try { proceso.Kill(entireProcessTree: true); } catch { /* best effort */ } });
            var salida = proceso.StandardOutput.ReadToEndAsync(ct);
            var errores = proceso.StandardError.ReadToEndAsync(ct);
            await proceso.StandardInput.WriteAsync(HyperVWinRmClient.Guion.AsMemory(), ct);
            proceso.StandardInput.Close();
            await proceso.WaitForExitAsync(ct);
            await errores;
            return proceso.ExitCode switch
            {
                0 => HyperVWinRmClient.Leer(await salida),
                HyperVWinRmClient.SalidaSinHyperV => throw new HypervisorFailureException(HyperVWinRmClient.RolAusente),
                HyperVWinRmClient.SalidaSinPermiso => throw new HypervisorFailureException(HyperVWinRmClient.SinPermiso),
                var codigo => throw new InvalidOperationException($"El guion de Hyper-V terminó con el código {codigo}."),
            };
        }
    }
}
