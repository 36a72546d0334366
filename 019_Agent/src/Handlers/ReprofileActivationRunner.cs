namespace Agent.Handlers;

/// <summary>
/// El arnés de la activación: un script de bash que corre el script de activación y escribe por sí solo el
/// desenlace en el diario del slot, usando solo rutas absolutas.
/// </summary>
public static class ReprofileActivationRunner
{
    /// <summary>
    /// Only linux-x64 is supported. Any other runtime throws here, before the launcher writes the
    /// runner file.
    /// </summary>
    public static string Build(string runtime, TimeSpan grace, string scriptPath,
        string slotDirectory, string pluginProfile, string version)
        => runtime switch
        {
            "linux-x64" => LineFeedOnly(BuildLinux(grace, scriptPath, slotDirectory, pluginProfile, version)),
            _ => throw new ArgumentOutOfRangeException(nameof(runtime), runtime, "Este agente no sabe activar un paquete de ese runtime."),
        };

    /// <summary>
    /// bash no tolera un `\r` colgado al final de cada línea: el arnés sale siempre con LF.
    /// </summary>
    private static string LineFeedOnly(string script) => script.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// The grace period is rounded up to whole seconds for sleep, so 1.2 s becomes sleep 2 and 0 s
    /// becomes sleep 0. Both timestamps are whole-second UTC values, so a run that takes under a
    /// second can show equal start and finish times.
    /// </summary>
    private static string BuildLinux(TimeSpan grace, string scriptPath,
        string slotDirectory, string pluginProfile, string version) => $$"""
        #!/usr/bin/env bash
        # CLM Platform - arnes de activacion de un re-perfilado.
        # Corre el script de mantenimiento que emitio el control plane y deja escrito COMO TERMINO, porque el
        # proceso que lo lanzo -el agente- es justamente el que ese script va a detener y reemplazar.
        #
        # NO lleva `set -e` a proposito: si el script de activacion falla, este arnes tiene que seguir vivo lo justo
        # para escribir el diario. Un arnes que muere con su script deja el peor de los desenlaces -un rollback-
        # sin una sola linea que lo cuente.
        set -uo pipefail
        umask 077

        activation_script={{ShellLiteral(scriptPath)}}
        log_path={{ShellLiteral(Path.Combine(slotDirectory, ReprofileActivationJournal.LogFileName))}}
        result_path={{ShellLiteral(Path.Combine(slotDirectory, ReprofileActivationJournal.ResultFileName))}}
        plugin_profile={{ShellLiteral(pluginProfile)}}
        package_version={{ShellLiteral(version)}}

        # La gracia: el agente contesta la orden DESPUES de que su handler retorne, y el handler ya volvio con esto
        # lanzado. Sin este margen el `systemctl stop` podria llegar antes que la respuesta firmada.
        sleep {{(int)Math.Ceiling(grace.TotalSeconds)}}

        started_at_utc="$(date -u +%Y-%m-%dT%H:%M:%SZ)"
        /usr/bin/env bash "$activation_script" >"$log_path" 2>&1
        exit_code=$?
        finished_at_utc="$(date -u +%Y-%m-%dT%H:%M:%SZ)"

        # El diario se publica con un rename: quien lo lee es un agente que acaba de arrancar despues de un
        # reemplazo de binario, y un archivo a medio escribir se leeria como un desenlace que no ocurrio.
        printf '{"schemaVersion":1,"pluginProfile":"%s","version":"%s","exitCode":%d,"startedAtUtc":"%s","finishedAtUtc":"%s"}' \
          "$plugin_profile" "$package_version" "$exit_code" "$started_at_utc" "$finished_at_utc" \
          >"$result_path.tmp"
        mv -- "$result_path.tmp" "$result_path"
        """;

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\''. For example, it's
    /// becomes 'it'\''s'. Bash expands nothing inside single quotes, so paths and names pass
    /// through unchanged.
    /// </summary>
    private static string ShellLiteral(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}

/// <summary>
/// El host rechazó el lanzador de la activación: salió con un código de error antes de dejarla corriendo.
/// </summary>
public sealed class ReprofileActivationLaunchRejectedException(string fileName, int exitCode, string error)
    : Exception($"el lanzador ({fileName}) salió con código {exitCode}: {Summarize(error)}")
{
    /// <summary>
    /// Stderr is cut at 400 characters: a 1000-character message keeps its first 400 characters
    /// followed by "…".
    /// </summary>
    private const int MaxErrorLength = 400;

    public string FileName { get; } = fileName;
    public int ExitCode { get; } = exitCode;

    /// <summary>
    /// Lo que dijo por stderr, ya en una sola línea y cortado a <see cref="MaxErrorLength"/> caracteres.
    /// </summary>
    public string Error { get; } = Summarize(error);

    private static string Summarize(string error)
    {
        // Line breaks become spaces so the message fits in one log line. Null, empty or
        // whitespace-only input gets the fixed placeholder instead.
        var plano = (error ?? string.Empty).ReplaceLineEndings(" ").Trim();
        if (plano.Length == 0)
        {
            return "(el lanzador no dijo nada por stderr)";
        }

        return plano.Length <= MaxErrorLength ? plano : string.Concat(plano.AsSpan(0, MaxErrorLength), "…");
    }
}
