/*
 * Keeps the on-disk record of one activation per slot directory: fixed names for the script, its
 * runner, the result, the log and any deferral, plus helpers to read, write and retire them.
 * Readers turn a missing, unreadable or malformed file into null or an empty string, so callers
 * treat it as nothing pending. Results and deferrals are published through a temporary file and a
 * rename. A reported result is renamed aside, so the next read of the slot no longer finds it.
 */
namespace Agent.Handlers;

public static class ReprofileActivationJournal
{
    public const string ResultFileName = "activation.result.json";
    public const string ReportedFileName = "activation.reported.json";
    public const string LogFileName = "activation.log";
    public const string DeferralFileName = "activation.deferred.json";

    /// <summary>
    /// The runtime argument does not affect the path; every runtime gets the same activate.sh in
    /// the slot.
    /// </summary>
    public static string ScriptPath(string slotDirectory, string runtime)
        => Path.Combine(slotDirectory, "activate.sh");

    public static string RunnerPath(string slotDirectory, string runtime)
        => Path.Combine(slotDirectory, "activate-runner.sh");

    public static string ResultPath(string slotDirectory)
        => Path.Combine(slotDirectory, ResultFileName);

    public static string LogPath(string slotDirectory)
        => Path.Combine(slotDirectory, LogFileName);

    public static string DeferralPath(string slotDirectory)
        => Path.Combine(slotDirectory, DeferralFileName);

    public static string ReadLog(string slotDirectory)
        => ReadTextOrEmpty(LogPath(slotDirectory));

    public static ReprofileActivationRecord? TryRead(string slotDirectory)
        => TryReadJson<ReprofileActivationRecord>(ResultPath(slotDirectory));

    public static ReprofileActivationDeferral? TryReadDeferral(string slotDirectory)
        => TryReadJson<ReprofileActivationDeferral>(DeferralPath(slotDirectory));

    public static void WriteDeferral(string slotDirectory, ReprofileActivationDeferral deferral)
        => WriteAtomically(DeferralPath(slotDirectory), System.Text.Json.JsonSerializer.Serialize(deferral));

    public static void ClearDeferral(string slotDirectory) => Delete(DeferralPath(slotDirectory));

    /// <summary>
    /// Records a launch that never ran. The error text becomes the log, and a schema-1 result with
    /// the given exit code is published, so the pump reports it like any finished activation. IO
    /// and permission failures are swallowed, which leaves the slot with no result to report.
    /// </summary>
    public static void WriteLaunchRejection(string slotDirectory, string pluginProfile, string version, int exitCode, string error, DateTime startedAtUtc, DateTime finishedAtUtc)
    {
        try
        {
            File.WriteAllText(LogPath(slotDirectory), error);
            WriteAtomically(ResultPath(slotDirectory), System.Text.Json.JsonSerializer.Serialize(
                new ReprofileActivationRecord(1, pluginProfile, version, exitCode,
                    startedAtUtc.ToString("O"), finishedAtUtc.ToString("O"))));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Retires a reported result by renaming it to the reported file. Any earlier reported file is
    /// removed first because this move does not overwrite, and a missing result file makes the move
    /// throw.
    /// </summary>
    public static void MarkReported(string slotDirectory)
    {
        var destino = Path.Combine(slotDirectory, ReportedFileName);
        Delete(destino);
        File.Move(ResultPath(slotDirectory), destino);
    }

    public static IReadOnlyList<string> Slots(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot))
        {
            return Array.Empty<string>();
        }

        var slots = Directory.GetDirectories(stagingRoot);
        // Las ranuras se recorren en un orden estable.
        Array.Sort(slots, StringComparer.Ordinal);
        return slots;
    }

    /// <summary>
    /// Case-insensitive matching lets the camelCase names written by the shell runner bind to the
    /// record's properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Returns null for a missing file, an IO or permission error, or JSON that does not parse, so
    /// a damaged slot reads as empty instead of failing the caller.
    /// </summary>
    private static T? TryReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            return System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), ReadOptions);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string ReadTextOrEmpty(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Lo que el proceso siguiente lee jamás queda a medio escribir: o se ve el archivo entero o no se ve.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        // The temporary file sits beside the target so the move is a rename within one directory;
        // overwrite lets it replace a previous file.
        var temporal = path + ".tmp";
        File.WriteAllText(temporal, content);
        File.Move(temporal, path, overwrite: true);
    }

    private static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
