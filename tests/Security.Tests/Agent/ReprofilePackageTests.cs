/*
 * Checks that a signed agent package can be fetched, checked, staged and activated, and that its
 * outcome reaches the gateway. Each test runs in its own temporary root. InitializeAsync builds a
 * one-file tar.gz, signs it three ways (a valid detached CMS signature, one with a SHA-1 digest,
 * and one by an unrelated certificate) and serves them over loopback with python3. The agent then
 * fetches everything through the URLs in Descriptor. Descriptor reads _port and _archive, so
 * InitializeAsync must run first. DisposeAsync stops the server before deleting the root it serves
 * from.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent.Handlers;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Gateway;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests.Agent;

/// <summary>
/// reprofilePackage through the dispatcher: the package and its detached CMS signature served by
/// <c>python3 -m http.server</c>, the activation launched through stubs/systemd-run (first on PATH), and its outcome
/// reported by the service's pump to stubs/Gateway. In the CLI tests' collection: the gateway writes to the console.
/// </summary>
[Collection(nameof(AgentCommandLineTests))]
public sealed class ReprofilePackageTests : IAsyncLifetime
{
    /// <summary>
    /// The name is used for the served file, for the URL path, for the descriptor's archive name,
    /// and for the file the activation script extracts.
    /// </summary>
    private const string Archive = "agent-full-2.0.0.tar.gz";
    /// <summary>
    /// Digest OID for sha1.p7s, the signature the handler must refuse with DigestoRechazado.
    /// </summary>
    private const string Sha1Oid = "1.3.14.3.2.26";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh root, which
    /// DisposeAsync deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("reprofile-").FullName;
    private readonly RSA _key = RSA.Create(2048);
    private readonly X509Certificate2 _signer;
    /// <summary>
    /// Stays null until InitializeAsync starts the server, hence the null-conditional calls in
    /// DisposeAsync.
    /// </summary>
    private Process? _http;
    private int _port;
    /// <summary>
    /// Empty until InitializeAsync fills it. Descriptor hashes whatever it holds, so it only
    /// describes the real package afterwards.
    /// </summary>
    private byte[] _archive = [];

    public ReprofilePackageTests()
    {
        // The validity starts five minutes back, so the certificate is already valid when it signs
        // and when the agent checks it.
        _signer = new CertificateRequest("CN=clm reprofile test signer", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        // Puts the systemd-run stub first on PATH, so the activation's launch reaches the stub and
        // not the real tool.
        StubPath.Prepend(StubPath.Find("systemd-run"));
        // Units of its own: a unit name is second-precise, and the previous test's unit may still be running.
        Environment.SetEnvironmentVariable("SYSTEMD_RUN_STUB_DIR", Path.Combine(_root, "systemd-run"));
    }

    /// <summary>
    /// The directory python3 serves. Both the archive and its signatures are fetched from here.
    /// </summary>
    private string Served => Path.Combine(_root, "served");
    /// <summary>
    /// Shared by AgentUnderTest and the later EnrollAsync, so the service that reports sees the
    /// same vault.
    /// </summary>
    private string VaultDirectory => Path.Combine(_root, "vault");
    /// <summary>
    /// Where the test expects the package to be staged and the activation journal to live.
    /// </summary>
    private string Slot => Path.Combine(_root, "reprofile", "agent-full-2.0.0");
    /// <summary>
    /// Written only by the package's install.sh. Its presence proves the activation ran.
    /// </summary>
    private string Marker => Path.Combine(_root, "activated.txt");

    /// <summary>What the control plane sends to activate it: unpack the package in the slot and run its installer.</summary>
    private static string ActivationScript => $"set -e\ntar -xzf {Archive}\nbash ./install.sh\n";

    /// <summary>
    /// Prepares the served files first, then starts the HTTP server and returns only once its port
    /// accepts connections.
    /// </summary>
    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Served);
        // The installer writes "2.0.0" plus a newline into the marker; the first test compares
        // against exactly that text.
        _archive = Package($"echo 2.0.0 > '{Marker}'\necho 'Agent maintenance committed at package 2.0.0'\n");
        await File.WriteAllBytesAsync(Path.Combine(Served, Archive), _archive);
        // The signature Descriptor names by default: the right signer with the accepted digest
        // OID.
        await File.WriteAllBytesAsync(Path.Combine(Served, Archive + ".p7s"), Sign(_archive, _signer, "2.16.840.1.101.3.4.2.1"));
        // Same signer, same content, but a SHA-1 digest, so only the digest algorithm differs.
        await File.WriteAllBytesAsync(Path.Combine(Served, "sha1.p7s"), Sign(_archive, _signer, Sha1Oid));
        // The foreign key and certificate are needed only to produce foreign.p7s and are disposed
        // right after.
        using (var otherKey = RSA.Create(2048))
        using (var other = new CertificateRequest("CN=someone else", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                   .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1)))
            await File.WriteAllBytesAsync(Path.Combine(Served, "foreign.p7s"), Sign(_archive, other, "2.16.840.1.101.3.4.2.1"));

        _port = LoopbackPort.Free();
        _http = Process.Start(new ProcessStartInfo("python3", ["-m", "http.server", _port.ToString(), "--bind", "127.0.0.1", "--directory", Served])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Draining the redirected output and error keeps a full pipe from stalling the server.
        _http.BeginOutputReadLine();
        _http.BeginErrorReadLine();
        // Polls every 100 ms until a TCP connect succeeds. WaitUntilAsync throws a
        // TimeoutException after about 30 s.
        await ServiceUnderTest.WaitUntilAsync(() =>
        {
            using var tcp = new TcpClient();
            try { tcp.Connect(IPAddress.Loopback, _port); return true; } catch (SocketException) { return false; }
        });
    }

    public Task DisposeAsync()
    {
        // The server is killed and awaited before the root is deleted, because it serves from
        // inside it.
        _http?.Kill();
        _http?.WaitForExit();
        _http?.Dispose();
        _signer.Dispose();
        _key.Dispose();
        Directory.Delete(_root, recursive: true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task A_signed_package_is_staged_and_activated_and_the_service_reports_the_outcome_to_the_gateway()
    {
        // The agent is disposed at the end of this block, before the gateway half starts, so the
        // later service is the only one using the vault.
        using (var agent = new AgentUnderTest(VaultDirectory, o => o.ReprofileLaunchGrace = TimeSpan.Zero))
        {
            // The activation script extracts the archive inside the slot and runs its install.sh.
            var result = await agent.RunAsync(new ReprofilePackageCommand(Descriptor()) { Activation = new(ActivationScript) });

            Assert.True(result.Success, result.Error);
            // Started only means the activation was launched, which is why the next line waits for
            // the journal's result file.
            Assert.Equal(ReprofileActivationDisposition.Started, result.Data!.Value.GetProperty("Outcome").GetString());
            await ServiceUnderTest.WaitUntilAsync(() => File.Exists(ReprofileActivationJournal.ResultPath(Slot)));
        }
        // The staged copy must be byte-for-byte the served archive.
        Assert.Equal(_archive, await File.ReadAllBytesAsync(Path.Combine(Slot, Archive)));
        Assert.Equal("2.0.0\n", await File.ReadAllTextAsync(Marker));

        // The agent that comes back after the swap: its service's pump finds the outcome and reports it.
        await using var gateway = await ServiceUnderTest.StartGatewayAsync(Path.Combine(_root, "gateway"));
        // The gateway's command registry records each activation report it receives.
        var commands = gateway.App.Services.GetRequiredService<GatewayCommands>();
        var configuration = Path.Combine(_root, "agent.json");
        // Enrolls against the new gateway, reusing the same vault, and writes the runtime
        // configuration the service reads.
        await ServiceUnderTest.EnrollAsync(gateway, VaultDirectory, configuration);
        // Also stops waiting if the service ends, so a crashed service fails the assertions below
        // instead of timing out.
        await using (var service = await ServiceUnderTest.StartAsync(configuration))
            await ServiceUnderTest.WaitUntilAsync(() => commands.Activations.Count > 0 || service.Running.IsCompleted);

        var printed = Assert.Single(commands.Activations);
        // One tuple checks the profile, the version, the Activated outcome, exit code 0 and the
        // gateway's acknowledgement together.
        Assert.Equal(("agent-full", "2.0.0", AgentReprofileActivationOutcomes.Activated, 0, true),
            (printed.Activation.PluginProfile, printed.Activation.Version, printed.Activation.Outcome, printed.Activation.ExitCode, printed.Acknowledged));
        // The slot keeps a reported marker once the gateway has acknowledged the outcome.
        Assert.True(File.Exists(Path.Combine(Slot, ReprofileActivationJournal.ReportedFileName)));
    }

    [Fact]
    public async Task Before_its_window_the_activation_is_deferred_and_the_pump_starts_it_once_the_window_opens()
    {
        using var agent = new AgentUnderTest(VaultDirectory, o => o.ReprofileLaunchGrace = TimeSpan.Zero);
        // One hour ahead in UTC, so the activation cannot start when the command runs.
        var window = DateTime.UtcNow.AddHours(1);

        // The window as the command's JSON carries it, with an offset, read by a service whose zone is not UTC
        // (this collection runs alone, so the process's zone can change for the while).
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Changing TZ only takes effect after ClearCachedData drops the cached local zone.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        AgentCommandResult result;
        try
        {
            // The UTC window is formatted as text with a +00:00 offset. System.Text.Json turns
            // such a string into a local-kind DateTime in New York time, so the handler receives a
            // non-UTC value for the same instant.
            var written = JsonSerializer.Deserialize<DateTime>($"\"{window:yyyy-MM-dd'T'HH:mm:ss.fffffff}+00:00\"");
            result = await agent.RunAsync(new ReprofilePackageCommand(Descriptor()) { Activation = new(ActivationScript, written) });
        }
        finally
        {
            // Runs even if RunAsync throws, so later tests see the original zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        var decision = result.Data!.Value.Deserialize<ReprofileActivationDecision>()!;
        // Converting NextAttemptAtUtc back to universal time must give the window exactly, which
        // proves the offset was not lost.
        Assert.Equal((true, ReprofileActivationDisposition.Deferred, window), (result.Success, decision.Outcome, decision.NextAttemptAtUtc!.Value.ToUniversalTime()));
        // The pump is driven by hand with an explicit clock, so the tests do not depend on the
        // service's own timing.
        var pump = agent.Services.GetRequiredService<ReprofileActivationPump>();
        var sink = new RecordingSink();
        // One second before the window the pump neither reports nor starts anything, and the
        // deferral stays in the journal.
        Assert.Equal(new ReprofileActivationPumpResult(0, 0), await pump.PumpOnceAsync(sink, window.AddSeconds(-1), default));
        Assert.True(File.Exists(ReprofileActivationJournal.DeferralPath(Slot)));
        Assert.False(File.Exists(Marker));

        // At the window's exact instant, the second count becomes 1: the deferred activation is
        // launched.
        Assert.Equal(new ReprofileActivationPumpResult(0, 1), await pump.PumpOnceAsync(sink, window, default));
        await ServiceUnderTest.WaitUntilAsync(() => File.Exists(ReprofileActivationJournal.ResultPath(Slot)));
        // Once the result file exists, the next pass reports it, and the first count becomes 1.
        Assert.Equal(new ReprofileActivationPumpResult(1, 0), await pump.PumpOnceAsync(sink, window, default));
        Assert.Equal(AgentReprofileActivationOutcomes.Activated, Assert.Single(sink.Reports).Outcome);
        // The deferral file is removed after the activation has run and been reported.
        Assert.False(File.Exists(ReprofileActivationJournal.DeferralPath(Slot)));
    }

    /// <summary>
    /// Each case spoils one field or file of an otherwise valid descriptor, and each expects its
    /// own handler error constant.
    /// </summary>
    [Theory]
    [InlineData("sha256", ReprofilePackageHandler.HuellaDistinta)]
    [InlineData("foreign-signer", ReprofilePackageHandler.FirmaInvalida)]
    [InlineData("sha1-digest", ReprofilePackageHandler.DigestoRechazado)]
    [InlineData("certificate-sha256", ReprofilePackageHandler.CertificadoDistinto)]
    public async Task A_package_whose_hash_signature_digest_or_signer_does_not_match_is_refused_and_not_staged(string spoiled, string expected)
    {
        using var agent = new AgentUnderTest(VaultDirectory, o => o.ReprofileLaunchGrace = TimeSpan.Zero);
        // Unmatched names fall to the last arm, the certificate-hash case. Its 64-character hex
        // value is not the hash of the signer's certificate.
        var descriptor = spoiled switch
        {
            "sha256" => Descriptor() with { Sha256 = Convert.ToHexString(SHA256.HashData("another package"u8)) },
            "foreign-signer" => Descriptor("foreign.p7s"),
            "sha1-digest" => Descriptor("sha1.p7s"),
            _ => Descriptor() with { SigningCertificateSha256 = new string('0', 64) },
        };

        // A real activation script is supplied, so the refusal must come from the package checks
        // and not from a missing activation.
        var result = await agent.RunAsync(new ReprofilePackageCommand(descriptor) { Activation = new(ActivationScript) });

        Assert.Equal((false, expected), (result.Success, result.Error));
        // No slot directory means nothing was staged before the check failed.
        Assert.False(Directory.Exists(Slot));
    }

    /// <summary>
    /// Builds the descriptor from the live port and archive. The package hash is lowercase hex, the
    /// certificate hash uppercase hex, and the public-key hash comes from
    /// AgentMessageProtocol.HashHex over the SubjectPublicKeyInfo.
    /// </summary>
    private ReprofilePackageDescriptor Descriptor(string signature = Archive + ".p7s") => new(
        "linux-x64", "2.0.0", "agent-full", $"http://127.0.0.1:{_port}/{Archive}", Convert.ToHexString(SHA256.HashData(_archive)).ToLowerInvariant(),
        Archive, $"http://127.0.0.1:{_port}/{signature}", AgentMessageProtocol.HashHex(_signer.PublicKey.ExportSubjectPublicKeyInfo()),
        Convert.ToBase64String(_signer.RawData), Convert.ToHexString(SHA256.HashData(_signer.RawData)));

    /// <summary>A .tar.gz with <c>install.sh</c>.</summary>
    private static byte[] Package(string installScript)
    {
        using var bytes = new MemoryStream();
        // leaveOpen keeps the memory stream usable. The tar writer is disposed first (writing its
        // end), then the gzip stream (flushing its footer), both before ToArray.
        using (var gzip = new GZipStream(bytes, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Pax, leaveOpen: true))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "install.sh")
            {
                DataStream = new MemoryStream(Encoding.UTF8.GetBytes(installScript)),
                Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            });
        // Reads the bytes only after both writers are disposed, so the archive is complete.
        return bytes.ToArray();
    }

    /// <summary>A detached CMS signature, as <c>openssl cms -sign -binary -outform DER</c> makes it.</summary>
    private static byte[] Sign(byte[] content, X509Certificate2 signer, string digestOid)
    {
        // Detached: the CMS holds only the signature and signer data, and the verifier needs the
        // archive bytes separately.
        var cms = new SignedCms(new ContentInfo(content), detached: true);
        // EndCertOnly embeds just the signer's certificate, with no chain.
        cms.ComputeSignature(new CmsSigner(signer) { DigestAlgorithm = new Oid(digestOid), IncludeOption = X509IncludeOption.EndCertOnly });
        return cms.Encode();
    }

    /// <summary>
    /// Accepts every report by returning true and keeps them in order for assertions.
    /// </summary>
    private sealed class RecordingSink : IReprofileActivationSink
    {
        public List<AgentReprofileActivationReport> Reports { get; } = [];

        public Task<bool> ReportAsync(AgentReprofileActivationReport report, CancellationToken ct)
        {
            Reports.Add(report);
            return Task.FromResult(true);
        }
    }
}
