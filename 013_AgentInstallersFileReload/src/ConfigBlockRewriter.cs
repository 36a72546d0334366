using ControlPlane.Core.Contracts;

namespace Agent.Installers.FileReload;

/// <summary>
/// Write from <see cref="IFileReloadOps"/>: compose the new config and write it, backing up each file first.
/// Edit bottom up, because each write moves the offsets below it. Write only the files that touch, once: the second
/// block of the same vhost would double the backups in the operation. What missing is <b>the record of that dump</b>:
/// the engine wipes the operation's backups after asking for them, and with files touched there is no undo without
/// that record. So with each new dump the rewriter anotates the real path in a marker that is under the root:
/// undo restore each one and rm it among them.
/// </summary>
public sealed class ConfigBlockRewriter
{
    /// <summary>Product's state directory: under the root, so a failing undo leaves evidence on it.</summary>
    public const string StateDirectory = "/etc/orbit/state";

    private readonly IFileReloadOps ops;
    public ConfigBlockRewriter(IFileReloadOps ops) => this.ops = ops;

    /// <summary>
    /// Replace and write each block's vhost under the record of what will be touch. <paramref name="reescribir"/>
    /// receive the content and the file's line, and return the composed.
    /// </summary>
    public async Task ApplyAsync(string markerPath, IReadOnlyList<BloqueAEscribir> bloques,
        Func<string, int, string> reescribir, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(bloques);
        ArgumentNullException.ThrowIfNull(reescribir);
        if (bloques.Count == 0) return;
        var edited = new List<string>();
        // Descending ConfigLine means each write only shifts lines below it, which have already
        // been edited.
        foreach (var bloque in bloques.OrderByDescending(b => b.ConfigLine)) // bottom up: the lines above cannot slide
        {
            var realPath = await ResolveAsync(bloque.ConfigFile, ct);
            // Ordinal comparison on the resolved path: two blocks in one file, or two symlinks to
            // it, back it up only once.
            if (!edited.Contains(realPath, StringComparer.Ordinal))
            {
                // The backup is taken before the marker lists the path, so an undo never restores
                // a file that has no backup.
                await ops.BackupFilesAsync(new[] { realPath }, ct);
                edited.Add(realPath);
                // The marker is rewritten with the whole list after each new file, so a failure
                // mid-operation still leaves every backed-up path recorded.
                await WriteMarkerAsync(markerPath, edited, ct);
            }
            var content = await ops.ReadTextAsync(realPath, ct)
                ?? throw new InvalidOperationException(
                    $"El archivo de configuración '{bloque.ConfigFile}' desapareció entre el volcado del servidor " +
                    "y la escritura.");
            // reescribir gets the freshly read content each time, so blocks already written in the
            // same file are kept.
            await ops.WriteFileAsync(realPath, reescribir(content, bloque.ConfigLine), false, ct);
        }
    }

    /// <summary>Restore every dump anotated in the bookmark and then removed. False if there is no bookmark.</summary>
    public async Task<bool> UndoAsync(string markerPath, CancellationToken ct)
    {
        var marker = await ops.ReadTextAsync(markerPath, ct);
        // No marker means nothing was recorded as edited, so there is nothing to restore.
        if (marker is null) return false;
        var files = FilesIn(marker);
        if (files.Count > 0) await ops.RestoreBackupsAsync(files, ct);
        // The marker is removed only after the restore returns; if the restore throws, it stays
        // for a later undo.
        await ops.RunProbeAsync("rm -f " + Quote(markerPath), ct);
        return true;
    }

    /// <summary>Remove the dumps and the marker without restoring: the operation completed.</summary>
    public async Task ForgetAsync(string markerPath, CancellationToken ct)
    {
        try
        {
            var marker = await ops.ReadTextAsync(markerPath, ct);
            // When the marker is missing, no backups are discarded, but the rm still runs.
            if (marker is not null) await ops.DiscardBackupsAsync(FilesIn(marker), ct);
            await ops.RunProbeAsync("rm -f " + Quote(markerPath), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException) { } // janitorial work after finishing
    }

    /// <summary>
    /// The marker <b>under</b> State: if the agent wasn't running (reboot, man) when you undo, that <b>state's own</b>
    /// inventory erases the file together with the dumps, with no orphan rm that does not remember them. It's a single
    /// line for file: tidier for the reader. Only it's written when the structure exists.
    /// </summary>
    private async Task WriteMarkerAsync(string markerPath, IReadOnlyList<string> edited, CancellationToken ct)
    {
        // chmod 0700 is reapplied on every call, even when the directory already exists.
        var mkdir = await ops.RunProbeAsync(
            $"mkdir -p {Quote(StateDirectory)} && chmod 0700 {Quote(StateDirectory)}", ct);
        if (mkdir.ExitCode != 0)
            throw new InvalidOperationException(
                $"No se pudo crear el directorio de estado del producto (mkdir devolvió {mkdir.ExitCode}). Sin " +
                "poder anotar qué se editó, el rollback no podría deshacerlo.");
        await ops.WriteFileAsync(markerPath, string.Concat(edited.Select(f => $"vhost={f}\n")), false, ct);
    }

    private static List<string> FilesIn(string marker)
    {
        var files = new List<string>();
        // CRLF is normalised and lines trimmed, so a marker edited by hand still parses; lines
        // without the prefix are ignored.
        files.AddRange(marker.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("vhost=", StringComparison.Ordinal))
            .Select(l => l["vhost=".Length..]));
        return files;
    }

    /// <summary>
    /// The real file's path: the definition lives in sites-available and the web only reads what is in enabled, so the
    /// backup would go to the wrong place (and the picker would offer it), while the reload would find its content the
    /// same one. <c>readlink -f</c>: GNU coreutils, present in every server with systemd — the agent only confirm
    /// server Linux there.
    /// </summary>
    private async Task<string> ResolveAsync(string path, CancellationToken ct)
    {
        var result = await ops.RunProbeAsync($"readlink -f {Quote(path)}", ct);
        var real = result.StandardOutput?.Trim();
        // A failing readlink or empty output falls back to the given path rather than throwing.
        return result.ExitCode == 0 && !string.IsNullOrEmpty(real) ? real : path;
    }

    /// <summary>
    /// POSIX single quoting: each embedded quote becomes '\'', so "a'b" becomes 'a'\''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
