using ControlPlane.Core.Contracts;

namespace Agent.Installers.Exchange;

/// <summary>
/// Resuelve el comando que carga el snap-in de Exchange en el servidor remoto. Si el operador
/// declaró uno, se usa tal cual; si no, se prueban en orden los caminos conocidos y gana el
/// primero que deja disponible Get-ExchangeCertificate.
/// </summary>
public static class ExchangeSnapIn
{
    public static async Task<string> ResolverAsync(IRemoteExecutor executor, string? declarado, CancellationToken ct)
    {
        // Manda el operador: si declaró el comando, se usa tal cual.
        if (!string.IsNullOrWhiteSpace(declarado)) return declarado.Trim();
        // Probes run one at a time in list order and stop at the first success, so later paths are
        // never tried once one loads.
        foreach (var camino in CaminosConocidos)
        {
            var r = await executor.RunAsync(ExchangePowerShell.ProbarSnapIn(camino), ct);
            // Contains y no StartsWith: si la salida trae algún renglón antes del valor,
            // StartsWith lo tomaría por snap-in no identificado.
            if (!r.StandardOutput.Contains(ExchangePowerShell.SnapInCarga, StringComparison.Ordinal))
                continue;
            return camino;
        }
        // Reached only when every known path fails; the message lists all of them so the operator
        // can declare a different one.
        throw new InvalidOperationException(
            "No se pudo cargar el Exchange Management Shell en este servidor. Se intentaron, en orden: " +
            string.Join(" · ", CaminosConocidos) +
            ". Si esta instalación usa otro, cargalo en «Comando de carga del snap-in» de las opciones avanzadas.");
    }

    /// <summary>Los caminos de carga conocidos, en el orden en que se prueban.</summary>
    public static IReadOnlyList<string> CaminosConocidos { get; } =
    [
        "Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn -ErrorAction Stop",
        "Add-PSSnapin Microsoft.Exchange.Management.PowerShell.E2010 -ErrorAction Stop",
        "Import-Module $env:ExchangeInstallPath\\bin\\RemoteExchange.ps1 -ErrorAction Stop; Connect-ExchangeServer -auto",
        ". $env:ExchangeInstallPath\\bin\\RemoteExchange.ps1; Connect-ExchangeServer -auto"
    ];
}
