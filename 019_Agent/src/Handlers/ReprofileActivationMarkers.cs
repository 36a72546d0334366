namespace Agent.Handlers;

/// <summary>Marcadores del script de activación y su clasificación en la ruta Linux.</summary>
/// <remarks>
/// La clasificación va por los marcadores del log y por el código de salida del guion.
/// </remarks>
public static class ReprofileActivationMarkers
{
    public const string Committed = "committed at package";
    public const string RolledBack = "Replacement failed;";
    public const string RollbackFailed = "Agent maintenance failed";

    /// <summary>Del activation.log y el código de salida al resultado que devuelve el job-run.</summary>
    public static string Classify(int exitCode, string? log)
    {
        string text = log ?? string.Empty;

        // un fallo de la recuperación manda sobre todo lo demás
        if (text.Contains(RollbackFailed, StringComparison.Ordinal))
            return "ROLLBACK_FAILED";

        if (text.Contains(RolledBack, StringComparison.Ordinal))
            return "ROLLED_BACK";

        // The commit marker counts only with exit code zero; with a nonzero exit it falls through
        // to FAILED_BEFORE_SWAP.
        if (text.Contains(Committed, StringComparison.Ordinal) && exitCode == 0)
            return "ACTIVATED";

        if (exitCode != 0)
            return "FAILED_BEFORE_SWAP";

        // salida correcta sin ningún marcador en el log
        return "UNKNOWN";
    }
}
