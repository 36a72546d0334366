/*
 * Deploys certificates to an FTP server on a WinRM-managed host and checks two things: the
 * server's files, and what its explicit-FTPS port actually serves. ServedAsync reads the served
 * certificate directly, without the agent. Each test first calls StartAsync, which writes
 * settings.xml, one ip_access list and the old certificate pair, then stores the connection. The
 * deploy tests compare the pair settings.xml names, read with Cerberus.Par, and the served SHA-256
 * thumbprint before and after. The final test drives GuardianDeSondas directly with a manual
 * clock, to count probe connections against the lockout rules.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.Cerberus;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// Cerberus FTP Server over WinRM through <c>AddAgent</c> and its dispatcher (storeConn of <c>cerberus-conn:ftp1</c>,
/// testConn, deploy) against the stubs/WinRm host: its Cerberus folder (settings.xml, ip_access_*.xml, certificates\)
/// and service, whose explicit-FTPS port serves the pair settings.xml names. Then the probe guardian's budget.
/// </summary>
public sealed class CerberusTests : IDisposable
{
    /// <summary>
    /// Service name used both in the registry path of its account and in the host's service list.
    /// </summary>
    private const string Service = "CerberusFTPServer";

    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("cerberus-");
    /// <summary>
    /// Certificate served before any deploy, from server.pem and server.key. Rollback and refusal
    /// tests expect its SHA-256 to be served again.
    /// </summary>
    private readonly X509Certificate2 _old = WindowsHost.OldCertificate("ftp.example.test");
    /// <summary>
    /// Free loopback port. The host's FTPS listener and the target binding both use it.
    /// </summary>
    private readonly int _port = LoopbackPort.Free();

    public void Dispose()
    {
        _agent.Dispose();
        _old.Dispose();
    }

    [Fact]
    public async Task TestConn_finds_the_service_reads_its_rules_and_probes_ftps()
    {
        // The host stays alive for the whole test and is disposed at its end.
        await using var host = await StartAsync();

        // The type "Cerberus" and name "ftp1" must match the stored key "cerberus-conn:ftp1".
        var tested = await _agent.RunAsync(new TestTargetConnectionCommand("Cerberus", "ftp1", "localhost", _port));

        Assert.True(tested.Success, tested.Error);
        Assert.Contains("local-config-and-endpoint-ok", tested.Data!.Value.GetRawText());
    }

    [Fact]
    public async Task Deploy_writes_the_pair_points_settings_at_it_and_the_ftps_endpoint_serves_it()
    {
        await using var host = await StartAsync();
        // The thumbprint from IssueAsync is a SHA-256 hex string, the same form ServedAsync
        // returns.
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(), material, new ExpectedCertificate("01", thumbprint)));

        // On failure, the message lists every step with its success flag and detail.
        Assert.True(deployed.Success, string.Join(" / ", deployed.Steps.Select(s => s.StepName + ":" + s.Success + ":" + s.Detail)));
        // Expected pair file: "orbit-" plus the first 16 characters of the lowercased thumbprint,
        // plus ".pem". A thumbprint starting "ABCDEF0123456789..." gives
        // orbit-abcdef0123456789.pem.
        var pair = Cerberus.Ruta("certificates", "orbit-" + thumbprint.ToLowerInvariant()[..16] + ".pem");
        // The first two entries both name the one PEM file, which holds certificate and key
        // together. The other two entries must be empty.
        Assert.Equal([pair, pair, "", ""], Cerberus.Par(host.Host, Cerberus.Settings));
        Assert.True(File.Exists(host.Host.Local(pair)));
        // A successful deploy leaves no settings.xml backup copies behind.
        Assert.Empty(Directory.GetFiles(host.Host.Local(Cerberus.Carpeta), "settings.xml.orbit-respaldo-*"));
        Assert.Equal(thumbprint, await ServedAsync());
    }

    [Fact]
    public async Task A_deploy_whose_verify_fails_restores_the_pair_from_the_backup()
    {
        await using var host = await StartAsync();
        var (material, _) = await _agent.IssueAsync();

        // An expected thumbprint other than the issued one makes Verify fail, which forces the
        // rollback.
        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(), material, new ExpectedCertificate("01", new string('0', 64))));

        Assert.False(deployed.Success);
        Assert.Contains(("Rollback", true), deployed.Steps.Select(s => (s.StepName, s.Success)));
        // After the rollback, settings.xml names server.pem again, and the written orbit-*.pem is
        // removed.
        Assert.Equal(Cerberus.Ruta("certificates", "server.pem"), Cerberus.Par(host.Host, Cerberus.Settings)[0]);
        Assert.Empty(Directory.GetFiles(host.Host.Local(Cerberus.Ruta("certificates")), "orbit-*.pem"));
        Assert.Equal(WindowsHost.Sha256(_old), await ServedAsync());
    }

    // What the rules and blocks on the host say stops the agent before it opens an FTP connection.
    [Theory]
    [InlineData("<item><address>127.0.0.1</address><blockedSince><date>{now}</date></blockedSince><blockFor><minutes>30</minutes></blockFor></item>", "deny", 5, "cerberus-satellite-ip-blocked=30")]
    [InlineData("<item><address>10.0.0.0/8</address></item>", "allow", 5, "cerberus-satellite-ip-not-allowed")]
    [InlineData("", "deny", 3, "cerberus-rules-too-strict=3")]
    public async Task Deploy_refused_by_the_hosts_protection_leaves_settings_untouched(string item, string mode, int attempts, string expected)
    {
        await using var host = await StartAsync(item.Replace("{now}", DateTime.UtcNow.ToString("o")), mode, attempts);
        var (material, thumbprint) = await _agent.IssueAsync();

        var deployed = await _agent.RunAsync(new DeployCertificateCommand(Binding(), material, new ExpectedCertificate("01", thumbprint)));

        Assert.False(deployed.Success);
        Assert.Equal(expected, deployed.Error);
        // The refusal comes before any write: the settings still name server.pem, and the old
        // certificate is still served.
        Assert.Equal(Cerberus.Ruta("certificates", "server.pem"), Cerberus.Par(host.Host, Cerberus.Settings)[0]);
        Assert.Equal(WindowsHost.Sha256(_old), await ServedAsync());
    }

    // The guardian's budget: rules of 5 attempts in 120 s leave 4 probes; a reservation holds 3 of them for its
    // change; a probe that never connected gives its place back; the window frees them again.
    [Fact]
    public async Task The_guardian_spends_reserves_gives_back_and_frees_probes_in_the_window()
    {
        // Manual time, so the 120-second window ends only when the test moves the clock.
        var clock = new ManualClock();
        var guardian = new GuardianDeSondas(clock);
        var observed = 0;
        // Records the host's protection for ftp01: blocking on, 5 attempts in 120 s, no listed
        // items, satellite 127.0.0.1. ObservarAsync also gets this as its rules loader.
        Task Rules(CancellationToken _)
        {
            guardian.Anotar("ftp01", new ProteccionDeCerberus(new ReglasDeBloqueo(true, 5, 120), []), "127.0.0.1");
            return Task.CompletedTask;
        }
        // Each probe that connects adds one to observed and returns the new count as its
        // thumbprint. A returned value therefore shows which connection produced it. With refused
        // set, the probe throws ConnectionRefused instead.
        Task<ServedCertificateObservation> Probe(string name, bool reserved, bool refused = false) => guardian.ObservarAsync("ftp01", name, 21, InicioDeTls.Negociado,
            _ => refused ? throw new SocketException((int)SocketError.ConnectionRefused) : Task.FromResult(new ServedCertificateObservation($"{++observed}", null)),
            Rules, reserved, default);

        await Rules(default);
        // Of the 4 probes, 3 are held for reserved calls, which leaves 1 for unreserved ones.
        guardian.Reservar("ftp01", 3);
        await Probe("a", reserved: false);
        // The second unreserved probe finds the single unreserved place spent, and fails before
        // connecting.
        var spent = await Assert.ThrowsAsync<TargetOperationFailedException>(() => Probe("b", reserved: false));
        Assert.StartsWith("cerberus-probe-budget-spent=", spent.Published);
        // The refused probe never connected, so it gives its place back, and c, d and e still fit
        // in the 3 reserved places.
        await Assert.ThrowsAsync<SocketException>(() => Probe("c", reserved: true, refused: true));
        foreach (var name in new[] { "c", "d", "e" }) await Probe(name, reserved: true);
        Assert.Equal(4, guardian.ConexionesAbiertas("ftp01"));
        // A repeated name within the window returns the earlier observation "1" without connecting
        // again. The following reserved probe f finds all 3 reserved places used.
        Assert.Equal("1", (await Probe("a", reserved: false)).Sha256Thumbprint);
        await Assert.ThrowsAsync<TargetOperationFailedException>(() => Probe("f", reserved: true));

        // Moving the clock by the full 120 s frees the window. Probe f connects as the fifth
        // connection, so it returns "5".
        clock.Now += TimeSpan.FromSeconds(120);
        Assert.Equal("5", (await Probe("f", reserved: false)).Sha256Thumbprint);
    }

    /// <summary>
    /// TimeProvider whose current time is whatever the test last set in Now.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private TargetBinding Binding() => new("agent-1", "Cerberus", "ftp1", "localhost", _port);

    /// <summary>
    /// Reads the served certificate directly, with TLS negotiated after the plain FTP greeting and
    /// a 5-second timeout. It is independent of the agent's own verify.
    /// </summary>
    private async Task<string?> ServedAsync()
        => (await ServedCertificateProbe.ObserveAsync("localhost", _port, "127.0.0.1", TimeSpan.FromSeconds(5), InicioDeTls.Negociado, default)).Sha256Thumbprint;

    /// <summary>
    /// FTP01 with Cerberus serving explicit FTPS on the test's port from certificates\server.pem and .key, its rules
    /// (<paramref name="attempts"/> in 120 s) in settings.xml, one ip_access list; and the connection to it stored.
    /// </summary>
    private async Task<RunningWinRm> StartAsync(string item = "", string mode = "deny", int attempts = 5)
    {
        var state = new EstadoDelHost { ComputerName = "FTP01" };
        // The service's logon account, read from its registry ObjectName.
        state.Registro[@"HKLM:\SYSTEM\CurrentControlSet\Services\" + Service + @"\ObjectName"] = "LocalSystem";
        // The listener serves the pair that settings.xml names, so a change to the file shows in
        // what the port serves.
        state.Servicios.Add(new ServicioDelHost
        {
            Name = Service, Tls = new TlsDelServicio { Port = _port, Origen = "cerberus:" + Cerberus.Settings, AuthTls = true },
        });
        string Certificates(string name) => Cerberus.Ruta("certificates", name);
        // The attempt limit comes from the parameter. timeBeforeReset is 120, the same window the
        // guardian test uses.
        var settings = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <settings>
              <secure>
                <certificateFile>{Certificates("server.pem")}</certificateFile>
                <privateKeyFile>{Certificates("server.key")}</privateKeyFile>
                <CACertificatesFile/>
                <privateKeyPasswordEnc/>
              </secure>
              <blockList><enableDosProtection>true</enableDosProtection><enableAutoBlocking>true</enableAutoBlocking><failedAttempLimit>{attempts}</failedAttempLimit><timeBeforeReset>120</timeBeforeReset></blockList>
            </settings>
            """;
        // File paths built with Cerberus.Ruta, so they sit under the server's folder on the host.
        // The old key is written as a PKCS#8 PEM from its ECDSA key.
        var files = new Dictionary<string, byte[]>
        {
            [Cerberus.Settings] = System.Text.Encoding.UTF8.GetBytes(settings),
            [Cerberus.Ruta("ip_access_global.xml")] = System.Text.Encoding.UTF8.GetBytes($"<ipAccess><blockList mode=\"{mode}\">{item}</blockList></ipAccess>"),
            [Certificates("server.pem")] = System.Text.Encoding.ASCII.GetBytes(_old.ExportCertificatePem()),
            [Certificates("server.key")] = System.Text.Encoding.ASCII.GetBytes(_old.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem()),
        };
        var host = await WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), state, files);
        var (mhost, mport, user, password, pin) = WindowsHost.WinRm(host);
        // Besides WinRM, the connection names the explicit-FTPS service mode "ftps-explicito".
        await _agent.StoreConnectionAsync("cerberus-conn:ftp1", "Cerberus", "target-connection:create", new
        {
            ManagementHost = mhost, ManagementPort = mport, WinRmUsername = user, WinRmPassword = password,
            WinRmCertificateThumbprint = pin, CerberusService = "ftps-explicito",
        });
        return host;
    }
}
