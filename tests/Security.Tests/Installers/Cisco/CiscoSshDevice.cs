using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Security.Tests.Installers.Cisco;

/// <summary>
/// A Cisco stand-in (stubs/ssh/asa.py or ios.py) booted in a state directory of its own and reached through a local
/// sshd as the login shell of its account (orbit-asa / orbit-ios, password <see cref="Password"/>); its TLS port
/// serves the bound trustpoint's certificate.
/// </summary>
internal sealed class CiscoSshDevice : IAsyncDisposable
{
    public const string Password = "c1sco-Adm1n";
    public const string EnablePassword = "c1sco-En4ble";

    private readonly LocalSshd _sshd;

    private CiscoSshDevice(LocalSshd sshd, string user, string state, int tlsPort)
    {
        _sshd = sshd;
        User = user;
        StateDirectory = state;
        TlsPort = tlsPort;
    }

    public string User { get; }

    public string StateDirectory { get; }

    public int TlsPort { get; }

    /// <summary>What the agent stores for the device (storeConn), with <paramref name="password"/> as the login's.</summary>
    public object Connection(string password) => new
    {
        Host = "127.0.0.1", Username = User, Password = password, EnablePassword, HostKeyFingerprint = _sshd.HostKeyFingerprint,
        Port = _sshd.Port.ToString(), TrustpointName = "orbit-site1",
    };

    public static async Task<CiscoSshDevice> StartAsync(string kind)
    {
        var script = StubPath.Find(Path.Combine("ssh", kind + ".py"));
        var user = "orbit-" + kind;
        var state = Directory.CreateTempSubdirectory($"cisco-{kind}-").FullName;
        var tlsPort = LoopbackPort.Free();
        var sshd = await LocalSshd.StartAsync(new ShellLogin(user, Password, script,
            new Dictionary<string, string> { ["CISCO_STATE"] = state }));
        var device = new CiscoSshDevice(sshd, user, state, tlsPort);
        try
        {
            // The device runs as its account (the sessions restart its TLS server), so it boots as that account too.
            await RunAsync("chown", user, state);
            string[] enable = kind == "asa" ? ["--enable-password", EnablePassword] : [];
            await RunAsync("runuser", ["-u", user, "--", "/usr/bin/python3", script, "--boot", state, "--tls-port", tlsPort.ToString(), .. enable]);
            return device;
        }
        catch
        {
            await device.DisposeAsync();
            throw;
        }
    }

    /// <summary>running.json: trustpoints (cert, key, cas), keys, and the binding (ssl / http_trustpoint).</summary>
    public JsonObject Running => (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(StateDirectory, "running.json")))!;

    public JsonObject Startup => (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(StateDirectory, "startup.json")))!;

    public void SetRunning(JsonObject running) => File.WriteAllText(Path.Combine(StateDirectory, "running.json"), running.ToJsonString());

    /// <summary>The lines the device was sent (cli.log), none if no session ever reached it.</summary>
    public string[] Log => File.Exists(Path.Combine(StateDirectory, "cli.log")) ? File.ReadAllLines(Path.Combine(StateDirectory, "cli.log")) : [];

    public async ValueTask DisposeAsync()
    {
        var pid = Path.Combine(StateDirectory, "s_server.pid");
        if (File.Exists(pid) && int.TryParse(File.ReadAllText(pid), out var id))
            try { Process.GetProcessById(id).Kill(); } catch (ArgumentException) { }
        await _sshd.DisposeAsync();
        Directory.Delete(StateDirectory, recursive: true);
    }

    private static async Task RunAsync(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error}");
    }
}
