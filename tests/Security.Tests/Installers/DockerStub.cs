using System.Diagnostics;

namespace Security.Tests.Installers;

/// <summary>
/// The <c>docker</c> stand-in (stubs/docker/docker) on this process's PATH, so the agent's shell lines
/// (<c>docker inspect</c>, <c>exec</c>, <c>cp</c>, <c>restart</c>…) reach it as they would reach Docker.
/// </summary>
internal static class DockerStub
{
    private static readonly Lazy<string> StubDirectory = new(() =>
    {
        var stub = Path.GetDirectoryName(StubPath.Find(Path.Combine("docker", "docker")))!;
        StubPath.Prepend(stub);
        return stub;
    });

    /// <summary>Puts the stand-in first on PATH (once).</summary>
    public static void OnPath() => _ = StubDirectory.Value;

    /// <summary>Runs <c>docker</c> with <paramref name="args"/> and requires exit 0.</summary>
    public static async Task RunAsync(params string[] args)
    {
        OnPath();
        var start = new ProcessStartInfo(Path.Combine(StubDirectory.Value, "docker")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"docker {string.Join(' ', args)}: {await output}{error}");
    }
}
