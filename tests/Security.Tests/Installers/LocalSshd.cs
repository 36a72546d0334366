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

    public static async Task<LocalSshd> StartAsync()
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
        var port = LoopbackPort.Free();
        var config = Path.Combine(dir, "sshd_config");
        // StrictModes off: the key files live under /tmp, which sshd would refuse as world-writable.
        await File.WriteAllTextAsync(config, $"""
            ListenAddress 127.0.0.1
            HostKey {dir}/host_ed25519
            PidFile {dir}/sshd.pid
            AuthorizedKeysFile {dir}/authorized_keys
            PermitRootLogin prohibit-password
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            UsePAM no
            StrictModes no
            SetEnv HOME={dir}/home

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
