namespace Agent.Installers.FileReload;

/// <summary>
/// Aplica el plan de <see cref="ApacheVhostRewritePlan"/> a los archivos de Apache:
/// reescribir, volver atrás y olvidar los vhosts reescritos de un endpoint.
/// </summary>
public sealed class ApacheVhostRewriter
{
    public const string StateDirectory = "/etc/orbit/state";

    private readonly IFileReloadOps _ops;

    public ApacheVhostRewriter(IFileReloadOps ops) => _ops = ops;

    /// Ruta de la marca en la que <see cref="ConfigBlockRewriter"/> guarda los vhosts reescritos del endpoint.
    public static string MarkerPath(string hostname, int port) =>
        StateDirectory + "/" + ApacheEndpointProvisioner.VhostName(hostname, port) + ".clmvhosts";

    public Task ApplyAsync(string hostname, int port,
        IReadOnlyList<VhostRewrite> rewrites, string certificateFile, string certificateKeyFile,
        string canonicalName, CancellationToken ct)
    {
        var rewriter = new ConfigBlockRewriter(_ops);
        var path = MarkerPath(hostname, port);

        var blocks = new List<BloqueAEscribir>();
        blocks.AddRange(rewrites.Select(r => new BloqueAEscribir(r.Vhost.ConfigFile, r.Vhost.ConfigLine)));

        // Every block gets the same certificate paths and canonical name; the name is what later
        // lets a plan recognize the vhost as ours.
        return rewriter.ApplyAsync(path, blocks,
            (text, line) =>
                ApacheVhostTlsDirectives.Rewrite(text, line, certificateFile, certificateKeyFile, canonicalName),
            ct);
    }

    /// <summary>
    /// Reverts every vhost this endpoint rewrote.
    /// <see cref="ConfigBlockRewriter.UndoAsync"/>.
    /// </summary>
    public Task<bool> UndoAsync(string hostname, int port, CancellationToken ct) =>
        new ConfigBlockRewriter(_ops).UndoAsync(MarkerPath(hostname, port), ct);

    /// <summary>
    /// Drops the record of rewritten vhosts without restoring them, after which UndoAsync for this
    /// endpoint has nothing to revert.
    /// </summary>
    public Task ForgetAsync(string hostname, int port, CancellationToken ct) =>
        new ConfigBlockRewriter(_ops).ForgetAsync(MarkerPath(hostname, port), ct);
}
