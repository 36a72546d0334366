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
}
