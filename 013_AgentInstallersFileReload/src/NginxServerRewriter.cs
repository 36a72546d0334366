namespace Agent.Installers.FileReload;

/// <summary>
/// Reemplaza el certificado de los bloques `server` de un fichero por el del endpoint, con marcador.
///
/// Son los mismos dos objetivos que las ligaduras de IIS: la cara que sirve HTTPS y
/// un `defaultServer` declarado explícitamente, que por ser tal caza las conexiones sin `Host`.
/// La decisión de cuáles tocar y su validación viven en el plan; lo que queda aquí es la
/// transacción sobre el fichero.
/// </summary>
public sealed class NginxServerRewriter
{
    private readonly IFileReloadOps _ops;

    public NginxServerRewriter(IFileReloadOps ops) => _ops = ops;

    /// <summary>
    /// The marker path depends only on hostname and port, so apply, undo and forget for the same
    /// endpoint must pass identical values to find the same marker file.
    /// </summary>
    public static string MarkerPath(string hostname, int port)
        => $"/etc/orbit/state/{EndpointNames.SlugFor(hostname, port)}.clmnginx";

    /// <summary>Plan completo en un paso; útil cuando no hay nada que reconstruir entre ambos.</summary>
    public Task ApplyAsync(
        string hostname,
        int port,
        IReadOnlyList<NginxServerRewrite> rewrites,
        string certificateFile,
        string certificateKeyFile,
        string? canonicalName,
        CancellationToken ct)
        => new ConfigBlockRewriter(_ops).ApplyAsync(
            MarkerPath(hostname, port),
            rewrites.Select(r => new BloqueAEscribir(r.Bloque.ConfigFile, r.Bloque.ConfigLine)).ToArray(),
            (text, line) => NginxServerTlsDirectives.Rewrite(text, line, certificateFile, certificateKeyFile, canonicalName!),
            ct);

    /// <summary>
    /// Undo and forget each build a fresh rewriter over the same ops, so no state is kept in this
    /// instance between calls; everything lives in the marker file.
    /// </summary>
    public Task<bool> UndoAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).UndoAsync(MarkerPath(hostname, port), ct);

    public Task ForgetAsync(string hostname, int port, CancellationToken ct)
        => new ConfigBlockRewriter(_ops).ForgetAsync(MarkerPath(hostname, port), ct);
}
