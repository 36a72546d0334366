using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Security.Tests.Installers;

/// <summary>
/// Debian's openssh-server as the managed host of an SSH target: <c>/usr/sbin/sshd -D</c> on a free
/// loopback port, with its own host key, config and log in a temporary directory (no systemd). It admits
/// root with a test key only (<see cref="PrivateKeyPem"/>), so it has to be started as root, as CI runs;
/// the sessions' HOME is <see cref="Home"/>, so nothing lands in root's own home.
/// </summary>
internal sealed class LocalSshd : IAsyncDisposable
{
    public const string User = "root";

    private readonly Process _process;
    private readonly string _directory;

    private LocalSshd(Process process, string directory, int port, string fingerprint, string privateKeyPem)
    {
        _process = process;
        _directory = directory;
        Port = port;
        HostKeyFingerprint = fingerprint;
        PrivateKeyPem = privateKeyPem;
    }

    public int Port { get; }

    /// <summary>The host key's pin as <c>ssh-keygen -lf</c> prints it: <c>SHA256:</c> and unpadded base64.</summary>
    public string HostKeyFingerprint { get; }

    /// <summary>The client key (OpenSSH ed25519, no passphrase) that authorized_keys admits.</summary>
    public string PrivateKeyPem { get; }

    public string Home => Path.Combine(_directory, "home");

    /// <summary>
    /// With <paramref name="login"/>, sshd also admits that account by password, creating it (or setting its shell)
    /// first: a device stand-in is its login shell, and its environment is set for every session.
    /// </summary>
    public static async Task<LocalSshd> StartAsync(ShellLogin? login = null)
    {
        const string sshd = "/usr/sbin/sshd";
        if (!File.Exists(sshd))
            throw new InvalidOperationException("openssh-server is not installed (apt-get install openssh-server; .ci/run does it).");

        var dir = Directory.CreateTempSubdirectory("sshd-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "home"));
        Directory.CreateDirectory("/run/sshd"); // privilege separation directory
        await KeygenAsync(Path.Combine(dir, "host_ed25519"));
        await KeygenAsync(Path.Combine(dir, "client"));
        File.Copy(Path.Combine(dir, "client.pub"), Path.Combine(dir, "authorized_keys"));
        if (login is not null) await AddLoginAsync(login);
        var port = LoopbackPort.Free();
        var environment = login is null ? "" : string.Concat(login.Environment.Select(e => $" {e.Key}={e.Value}"));
        var config = Path.Combine(dir, "sshd_config");
        // StrictModes off: the key files live under /tmp, which sshd would refuse as world-writable.
        await File.WriteAllTextAsync(config, $"""
            ListenAddress 127.0.0.1
            HostKey {dir}/host_ed25519
            PidFile {dir}/sshd.pid
            AuthorizedKeysFile {dir}/authorized_keys
            PermitRootLogin prohibit-password
            PasswordAuthentication {(login is null ? "no" : "yes")}
            KbdInteractiveAuthentication no
            UsePAM no
            StrictModes no
            SetEnv HOME={dir}/home{environment}

            """.Replace("\r", ""));

        var log = Path.Combine(dir, "sshd.log");
        var process = Process.Start(new ProcessStartInfo(sshd) { ArgumentList = { "-D", "-f", config, "-p", port.ToString(), "-E", log } })!;
        var server = new LocalSshd(process, dir, port,
            "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(
                File.ReadAllText(Path.Combine(dir, "host_ed25519.pub")).Split(' ')[1]))).TrimEnd('='),
            File.ReadAllText(Path.Combine(dir, "client")));
        for (var i = 0; ; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                return server;
            }
            catch (SocketException) when (i < 100 && !process.HasExited)
            {
                await Task.Delay(100);
            }
            catch (SocketException ex)
            {
                var why = File.Exists(log) ? File.ReadAllText(log) : "no log";
                await server.DisposeAsync();
                throw new InvalidOperationException($"sshd did not listen on {port}: {why}", ex);
            }
        }
    }

    private static readonly SemaphoreSlim Accounts = new(1, 1);

    /// <summary>useradd (or usermod) and chpasswd, one at a time: they lock /etc/passwd.</summary>
    private static async Task AddLoginAsync(ShellLogin login)
    {
        await Accounts.WaitAsync();
        try
        {
            var exists = await RunAsync("id", null, "-u", login.User) == 0;
            if (await RunAsync(exists ? "usermod" : "useradd", null, "--shell", login.Shell, login.User) != 0
                || await RunAsync("chpasswd", $"{login.User}:{login.Password}\n") != 0)
                throw new InvalidOperationException($"could not set up the account {login.User}");
        }
        finally
        {
            Accounts.Release();
        }
    }

    private static async Task<int> RunAsync(string file, string? input, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(input ?? "");
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static async Task KeygenAsync(string file)
    {
        using var keygen = Process.Start(new ProcessStartInfo("ssh-keygen") { ArgumentList = { "-q", "-t", "ed25519", "-N", "", "-f", file } })!;
        await keygen.WaitForExitAsync();
        if (keygen.ExitCode != 0) throw new InvalidOperationException($"ssh-keygen failed for {file}");
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        Directory.Delete(_directory, recursive: true);
    }
}

/// <summary>An account sshd admits by password, whose login shell is <paramref name="Shell"/>, run with <paramref name="Environment"/>.</summary>
internal sealed record ShellLogin(string User, string Password, string Shell, IReadOnlyDictionary<string, string> Environment);
