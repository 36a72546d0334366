using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Iis;

/// <summary>
/// IIS de otro equipo: cada operación dispara el script que le arma <see cref="IisPowerShell"/>
/// y lee de vuelta el código de esa corrida.
/// </summary>
public sealed class WsManIisOps : IIisOps
{
    private readonly IRemoteExecutor executor;

    public WsManIisOps(IRemoteExecutor executor) => this.executor = executor;

    /// <summary>
    /// Los bindings HTTPS en un viaje. Quien llama filtra sobre lo que vuelve.
    /// </summary>
    public async Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(
        CancellationToken ct)
    {
        var salida = await RunOrThrowAsync(
            IisPowerShell.EnumerateHttpsBindings(), "enumerar los bindings", ct);

        return IisPowerShell.ParseBindings(salida);
    }

    public async Task<string?> GetBoundThumbprintAsync(
        string siteName, string hostname, int port, CancellationToken ct)
    {
        var r = await executor.RunAsync(
            IisPowerShell.GetBoundThumbprint(siteName, hostname, port), ct);
        // Exit 67 (no IIS) must be checked before 65 and 66, so a missing role is never read as a
        // missing binding.
        FrenarSinIis(r.ExitCode);

        // 65 y 66 son un binding sin certificado que devolver; cualquier otro exit distinto de
        // cero es un error, no "el sitio no existe".
        var code = r.ExitCode;
        if (code == IisPowerShell.ExitSinSitio || code == IisPowerShell.ExitSinBinding)
        {
            return null;
        }

        // Only exit 0 yields a thumbprint, trimmed so the newline the script writes does not end
        // up in the value.
        return r.ExitCode == 0
            ? r.StandardOutput.Trim()
            : throw new InvalidOperationException(
                $"No se pudo leer el binding del IIS remoto (exit {r.ExitCode}).");
    }

    public async Task<bool> SiteExistsAsync(string siteName, CancellationToken ct)
    {
        var r = await executor.RunAsync(IisPowerShell.SiteExists(siteName), ct);
        // Checked first so that an exit of 67 reports the missing role rather than a generic
        // script failure.
        FrenarSinIis(r.ExitCode);

        // El exit ES el dato: sólo 65 dice que el sitio no existe; cualquier otro exit distinto
        // de cero es un script que falló.
        if (r.ExitCode == IisPowerShell.ExitSinSitio)
        {
            return false;
        }

        // Exit 0 means the site exists; every other code besides 65 and 67 throws instead of
        // returning false.
        return r.ExitCode == 0
            ? true
            : throw new InvalidOperationException(
                $"No se pudo leer el sitio del IIS remoto (exit {r.ExitCode}).");
    }

    public async Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct)
    {
        var salida = await RunOrThrowAsync(
            IisPowerShell.GetCertificateSha256(storeThumbprint), "leer el certificado del almacén", ct);

        return salida.Trim();
    }

    public async Task<string> ImportPfxAsync(
        byte[] pfxBytes, string? password, CancellationToken ct)
    {
        var salida = await RunOrThrowAsync(
            IisPowerShell.ImportPfx(pfxBytes, password), "importar el certificado", ct);

        return salida.Trim();
    }

    /// <summary>
    /// Agrega los intermedios de la cadena en el equipo remoto. Sin ellos el certificado se importa
    /// y su huella sale igual, pero el navegador no confía en la cadena.
    /// </summary>
    public Task ImportIntermediatesAsync(IReadOnlyList<byte[]> intermedios, CancellationToken ct)
    {
        // An empty list never runs a remote script, which saves a round trip that would change
        // nothing.
        return intermedios.Count == 0
            ? Task.CompletedTask
            : RunOrThrowAsync(
                IntermediosDeWindows.ScriptDePowerShell(intermedios),
                "agregar los intermedios de la cadena", ct);
    }

    public async Task BindAsync(
        string siteName, string hostname, int port, string thumbprint, bool sni, CancellationToken ct)
    {
        var r = await executor.RunAsync(
            IisPowerShell.Bind(siteName, hostname, port, thumbprint, sni), ct);
        // Exit 67 is checked before 68 and before the generic non-zero check, so each failure gets
        // its own reason.
        FrenarSinIis(r.ExitCode);

        // Exit 68 becomes the same "iis-shared-binding" error the local adapter raises, so callers
        // handle both modes alike.
        if (r.ExitCode == IisPowerShell.ExitSinSni)
        {
            throw new TargetOperationFailedException(
                "iis-shared-binding",
                $"El binding de '{hostname}:{port}' comparte dirección y puerto con otros nombres sin SNI, y este IIS no " +
                $"tiene SNI (anterior a IIS 8). No se tocó el binding.");
        }

        if (r.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"No se pudo enlazar el certificado en el IIS remoto (exit {r.ExitCode}).");
        }
    }

    public Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct)
        => RunOrThrowAsync(IisPowerShell.Unbind(siteName, hostname, port), "desenlazar el certificado", ct);

    // Corre el script y falla con el motivo si el exit no es cero; sin IIS falla antes, con ese motivo.
    private async Task<string> RunOrThrowAsync(string script, string que, CancellationToken ct)
    {
        // Every script runs through this one path, so exit 67 is always reported as
        // "iis-not-installed" before any other code is read.
        var r = await executor.RunAsync(script, ct);
        FrenarSinIis(r.ExitCode);

        // Output is returned untrimmed; callers that expect one value trim it themselves.
        return r.ExitCode == 0
            ? r.StandardOutput
            : throw new InvalidOperationException($"No se pudo {que} en el IIS remoto (exit {r.ExitCode}).");
    }

    private static void FrenarSinIis(int exitCode)
    {
        if (exitCode == IisPowerShell.ExitSinIis)
        {
            throw new TargetOperationFailedException(
                "iis-not-installed",
                "Ese Windows no tiene IIS: falta Microsoft.Web.Administration.dll (el rol Servidor web no " +
                "está instalado). Instalá el rol o elegí el servidor que sirve el sitio. No se tocó nada.");
        }
    }

    /// <summary>
    /// The executor is owned by this instance and is disposed along with it.
    /// </summary>
    public ValueTask DisposeAsync() => ((IAsyncDisposable)executor).DisposeAsync();
}
