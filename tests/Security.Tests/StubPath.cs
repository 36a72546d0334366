namespace Security.Tests;

/// <summary>
/// The command-line stand-ins (stubs/docker, stubs/systemd-run) first on this process's PATH. Test classes run in
/// parallel: the lock keeps one stand-in's entry from being lost to another's read-then-write of PATH.
/// </summary>
internal static class StubPath
{
    private static readonly object Gate = new();

    public static void Prepend(string directory)
    {
        lock (Gate)
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(':').Contains(directory)) Environment.SetEnvironmentVariable("PATH", directory + ":" + path);
        }
    }

    /// <summary>The file or directory at <paramref name="relative"/> under stubs/, looked for above the test's binaries.</summary>
    public static string Find(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "stubs", relative);
            if (File.Exists(path) || Directory.Exists(path)) return path;
        }
        throw new FileNotFoundException("stubs/" + relative + " not found above " + AppContext.BaseDirectory);
    }
}
