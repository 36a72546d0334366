using ControlPlane.Core.Contracts;

namespace Agent.Installers.Iis;

/// <summary>
/// IIS en el equipo mismo, sobre <see cref="IIisBindingEnumerator"/>. Mismo contrato que <see cref="WsManIisOps"/>.
/// </summary>
public sealed class LocalIisOps : IIisOps
{
    /// <summary>
    /// El acceso a IIS queda escondido tras <see cref="IIisBindingEnumerator"/>, así cada método de esta
    /// clase se prueba con un doble de memoria.
    /// </summary>
    private readonly IIisBindingEnumerator iis;

    /// <summary>
    /// The enumerator is used for every call, and this class never disposes it.
    /// </summary>
    public LocalIisOps(IIisBindingEnumerator iis)
    {
        this.iis = iis;
    }

    /// <summary>
    /// Los bindings HTTPS se enumeran acá, en el equipo que lee el IIS local; quien llama filtra
    /// sobre esta lista.
    /// </summary>
    public Task<IReadOnlyList<IisHttpsBinding>> EnumerateHttpsBindingsAsync(CancellationToken ct)
    {
        // Each method checks cancellation once, up front; the enumerator call itself runs
        // synchronously and cannot be cancelled midway.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(iis.EnumerateHttpsBindings());
    }

    public Task<bool> SiteExistsAsync(string siteName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(iis.SiteExists(siteName));
    }

    public Task<string?> GetBoundThumbprintAsync(string siteName, string hostname, int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(iis.GetBoundThumbprint(siteName, hostname, port));
    }

    public Task<string> GetCertificateSha256Async(string storeThumbprint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The null-forgiving operator only silences the compiler; a null from the enumerator,
        // which marks a thumbprint absent from the store, still reaches the caller as null.
        return Task.FromResult(iis.GetCertificateSha256(storeThumbprint)!);
    }

    public Task<string> ImportPfxAsync(byte[] pfxBytes, string? password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(iis.ImportPfx(pfxBytes, password));
    }

    public Task ImportIntermediatesAsync(IReadOnlyList<byte[]> intermedios, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        iis.ImportIntermediates(intermedios);
        return Task.CompletedTask;
    }

    public Task BindAsync(string siteName, string hostname, int port, string thumbprint, bool sni,
        CancellationToken ct)
    {
        // Cancellation is checked before the SNI guard, so a cancelled call throws cancellation
        // even when SNI was requested.
        ct.ThrowIfCancellationRequested();
        // El manipulador local enlaza sin SNI. Pedirlo falla de veras en vez de aceptarse en silencio,
        // sin tocar el binding.
        if (sni)
        {
            // Raised before Bind is reached, so asking for SNI leaves the existing binding exactly
            // as it was.
            throw new TargetOperationFailedException("iis-shared-binding",
                $"El binding de '{hostname}:{port}' comparte dirección y puerto con otros nombres sin SNI, y el adaptador " +
                $"local de IIS no enlaza con SNI. No se tocó el binding.");
        }

        iis.Bind(siteName, hostname, port, thumbprint);
        return Task.CompletedTask;
    }

    public Task UnbindAsync(string siteName, string hostname, int port, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Remote exit 67 has no local counterpart; a missing IIS here surfaces as whatever the
        // enumerator throws.
        iis.Unbind(siteName, hostname, port);
        return Task.CompletedTask;
    }

    // No hay recursos que liberar; se queda por la interfaz común.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
