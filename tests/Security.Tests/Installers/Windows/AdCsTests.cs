/*
 * Runs the agent's AD CS commands (ping, issue and revoke) from start to finish against a Windows
 * host reached over WinRM whose state includes a certificate authority. Each test then reads the
 * CA's recorded requests to see what happened there. StartAsync must run before any command,
 * because it starts the host and stores the WinRM connection under the key every command names.
 * The issue and revoke tests build their request with CsrAsync, which asks the same agent to
 * generate a CSR. The last theory needs no host: it feeds AdCsPowerShell.Leer the marker lines a
 * script prints and checks the fields it reads back.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent.CertificateAuthorities;
using Agent.Handlers;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;
using WinRm;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// pingAdCs, issueAdCs and revokeAdCs through <c>AddAgent</c> and its dispatcher (storeConn of <c>adcs-conn:ca1</c>)
/// against the stubs/WinRm host's CA: certreq and certutil run there, and the CA's requests show what they did.
/// </summary>
public sealed class AdCsTests : IDisposable
{
    /// <summary>
    /// Connection key that StartAsync stores and every command carries. If the two differ, the
    /// agent has no connection to use.
    /// </summary>
    private const string Key = "adcs-conn:ca1";
    /// <summary>
    /// Host and CA name in certutil's config form. The refusal theory changes either the host part
    /// or the CA part to get Inalcanzable.
    /// </summary>
    private const string Config = @"CA01.corp.example.test\Orbit-Issuing-CA";

    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own agent and temp
    /// directory, which Dispose removes.
    /// </summary>
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("adcs-");

    public void Dispose() => _agent.Dispose();

    [Fact]
    public async Task PingAdCs_answers_while_the_ca_service_runs()
    {
        // Disposed at the end of the test, so no host outlives its test.
        await using var host = await StartAsync();

        var ping = await _agent.RunAsync(new PingInternalCaCommand(Key, Config));

        Assert.True(ping.Success, ping.Error);
        // Data is a nullable JSON element. A successful ping must carry an AdCsAgentPing whose
        // Atiende flag is set.
        var answer = ping.Data!.Value.Deserialize<AdCsAgentPing>()!;
        Assert.True(answer.Atiende);
        Assert.Contains("interface is alive", answer.Message);
    }

    [Fact]
    public async Task IssueAdCs_of_a_generated_csr_comes_back_signed_by_the_ca_with_the_template_named()
    {
        await using var host = await StartAsync();

        var issued = await _agent.RunAsync(new IssueFromInternalCaCommand(Key, Config, "WebServer", await CsrAsync()));

        Assert.True(issued.Success, issued.Error);
        var certificate = issued.Data!.Value.Deserialize<IssuedCertificate>()!;
        using var leaf = X509Certificate2.CreateFromPem(certificate.CertificatePem);
        // The CA's own certificate, read from the host state. It is the expected issuer and the
        // only trust anchor for the chain build below.
        using var ca = host.Host.Estado.AdCs!.Certificado();
        Assert.Equal(ca.SubjectName.Name, leaf.IssuerName.Name);
        // Custom root trust limits the anchor to this CA. NoCheck keeps the build from depending
        // on any revocation data.
        using var trust = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
        trust.ChainPolicy.CustomTrustStore.Add(ca);
        Assert.True(trust.Build(leaf));
        // CreateFromPem loads the first certificate in ChainPem. Its thumbprint equal to the CA's
        // shows the returned chain starts with the issuing CA.
        using var chain = X509Certificate2.CreateFromPem(certificate.ChainPem);
        Assert.Equal(ca.Thumbprint, chain.Thumbprint);
        // The extension looked up by this OID must hold the template name. The two leading bytes
        // are skipped before decoding the rest as big-endian UTF-16.
        var template = leaf.Extensions["1.3.6.1.4.1.311.20.2"]!.RawData;
        Assert.Equal("WebServer", Encoding.BigEndianUnicode.GetString(template, 2, template.Length - 2));
        // Exactly one request reached the CA. Its serial, its numeric request id as text and its
        // template must match what the agent returned.
        var request = Assert.Single(host.Host.Estado.AdCs.Pedidos);
        Assert.Equal((request.Serie, request.RequestId.ToString(), "WebServer"), (certificate.SerialNumber, certificate.CaOrderReference, request.Plantilla));
    }

    [Fact]
    public async Task RevokeAdCs_of_an_issued_serial_revokes_it_at_the_ca()
    {
        await using var host = await StartAsync();
        // A real issuance first, so that the revoke below names a serial the CA knows. A failed
        // issue would throw here on the null Data.
        var issued = (await _agent.RunAsync(new IssueFromInternalCaCommand(Key, Config, "WebServer", await CsrAsync()))).Data!.Value.Deserialize<IssuedCertificate>()!;

        // Reason code 4 is passed through. The CA must record the same 4, which shows the reason
        // reaches it unchanged.
        var revoked = await _agent.RunAsync(new RevokeFromInternalCaCommand(Key, Config, issued.SerialNumber, 4));

        Assert.True(revoked.Success, revoked.Error);
        Assert.True(revoked.Data!.Value.Deserialize<AdCsAgentRevocation>()!.Revoked);
        Assert.Equal(4, Assert.Single(host.Host.Estado.AdCs!.Pedidos).Revocado);
    }

    // A wrong CA config, a stopped CA, a template the CA does not issue, a serial it never issued: the code's error.
    [Theory]
    [InlineData("ping", @"OTHER01\Orbit-Issuing-CA", true, RespuestaDeAdCs.Inalcanzable)]
    [InlineData("issue", @"CA01\Otra-CA", true, RespuestaDeAdCs.Inalcanzable)]
    [InlineData("ping", Config, false, RespuestaDeAdCs.Inalcanzable)]
    [InlineData("template", Config, true, RespuestaDeAdCs.PlantillaNoAdmitida)]
    [InlineData("revoke", Config, true, RespuestaDeAdCs.SerieDesconocida)]
    public async Task The_ca_refusals_come_back_as_the_codes_error(string operation, string config, bool running, string expected)
    {
        await using var host = await StartAsync();
        // With running false, the CA service is marked Stopped before the command runs, and even a
        // correct config must come back Inalcanzable.
        if (!running) host.Host.Servicio(EstadoDeAdCs.Servicio)!.Status = "Stopped";

        // The command is built after any change to the service. The default arm covers "revoke"
        // and any other operation string, always with a serial the CA never issued.
        AgentCommand command = operation switch
        {
            "ping" => new PingInternalCaCommand(Key, config),
            "issue" => new IssueFromInternalCaCommand(Key, config, "WebServer", await CsrAsync()),
            "template" => new IssueFromInternalCaCommand(Key, config, "SubCA", await CsrAsync()),
            _ => new RevokeFromInternalCaCommand(Key, config, "0A0B0C", 1),
        };
        var result = await _agent.RunAsync(command);

        Assert.False(result.Success);
        Assert.Equal(expected, result.Error);
        // In every refused case the CA stores no request, including the revoke of an unknown
        // serial.
        Assert.Empty(host.Host.Estado.AdCs!.Pedidos);
    }

    // The tools' replies as the scripts carry them back: exit code, output, HRESULT, request id.
    [Theory]
    [InlineData(0, "RequestId: 7\r\nRequestId: \"7\"\r\nCertificate request is pending: Taken Under Submission (0)", null, null, "7")]
    [InlineData(-2146877420, "Certificate not issued (Denied) Denied by Policy Module  0x80094012, The permissions on the certificate template do not allow the current user to enroll", "0x80094012", RespuestaDeAdCs.PlantillaDenegada, null)]
    [InlineData(5, "CertUtil: Access is denied.", "0x00000005", RespuestaDeAdCs.Fallo, null)]
    [InlineData(-2147024891, "CertUtil: -ping command FAILED: 0x80070005 (WIN32: 5 ERROR_ACCESS_DENIED)", "0x80070005", RespuestaDeAdCs.AccesoDenegado, null)]
    public void The_replies_are_read_from_the_markers(int code, string output, string? hresult, string? failure, string? requestId)
    {
        // The script output starts with a banner line before the markers, so Leer has to find them
        // by prefix. The text after MarcaSalida is base64 of UTF-8. Row 3's text holds no hex
        // value, so its expected "0x00000005" can only come from exit code 5.
        var reply = AdCsPowerShell.Leer(new RemoteCommandResult(0,
            $"banner\r\n{AdCsPowerShell.MarcaCodigo}{code}\r\n{AdCsPowerShell.MarcaSalida}{Convert.ToBase64String(Encoding.UTF8.GetBytes(output))}\r\n", ""));

        Assert.Equal((hresult, failure, requestId), (reply.HResult, reply.CodigoDeFalla, reply.RequestId));
    }

    /// <summary>generateCsr on the agent; the request as issueAdCs carries it (the DER in base64).</summary>
    private async Task<string> CsrAsync()
    {
        // One DNS name and an ECDSA P-256 key, generated by the agent under test.
        var csr = (await _agent.RunAsync(new GenerateCsrCommand(["app.corp.example.test"], "ECDSA-P256"))).Data!.Value.Deserialize<GeneratedCsr>()!;
        // Find gives the range of the base64 body. Decoding it and encoding it again drops the PEM
        // armour and line breaks, leaving one line of base64 DER.
        var pem = PemEncoding.Find(csr.CsrPem);
        return Convert.ToBase64String(Convert.FromBase64String(csr.CsrPem[pem.Base64Data]));
    }

    /// <summary>CA01 with its CA "Orbit-Issuing-CA" issuing WebServer, CertSvc running, and the connection to it stored.</summary>
    private async Task<RunningWinRm> StartAsync()
    {
        // CA01 with an empty CA state. Its default Pedidos is what the tests find empty or holding
        // one request.
        var state = new EstadoDelHost { ComputerName = "CA01", AdCs = new EstadoDeAdCs() };
        // The CA service gets its default status. Only the refusal theory sets it to Stopped.
        state.Servicios.Add(new ServicioDelHost { Name = EstadoDeAdCs.Servicio });
        var host = await WindowsHost.StartAsync(Path.Combine(_agent.Directory, "host"), state);
        // Management endpoint, credentials and the pinned WinRM certificate thumbprint, all stored
        // with the connection.
        var (mhost, mport, user, password, pin) = WindowsHost.WinRm(host);
        // Stored as an "AdCs" connection under Key through the same create operation a user would
        // run.
        await _agent.StoreConnectionAsync(Key, "AdCs", "target-connection:create", new
        {
            ManagementHost = mhost, ManagementPort = mport, WinRmUsername = user, WinRmPassword = password, WinRmCertificateThumbprint = pin,
        });
        return host;
    }
}
