using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// IIS in local mode (no stored connection) through <c>AddAgent</c>: IisSiteManager over the Microsoft.Web.Administration
/// stand-in (stubs/Microsoft.Web.Administration, its sites and bindings in the JSON file MWA_STATE_FILE names).
/// </summary>
public sealed class IisLocalTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("iis-local-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Local_bindings_are_read_with_their_address_sni_and_hash_so_the_neighbour_check_fires()
    {
        var port = LoopbackPort.Free();
        var hash = Convert.ToHexString(SHA1.HashData(RandomNumberGenerator.GetBytes(16)));
        var state = Path.Combine(_directory, "applicationHost.json");
        // The own binding has no certificate yet (reading one would need LocalMachine\My, which only Windows has).
        var bindings = new[] { ("localhost", (string?)null), ("shop.example.test", hash) }.Select(b => new
        {
            Protocol = "https", BindingInformation = $"*:{port}:{b.Item1}", CertificateHash = b.Item2, CertificateStoreName = "My", SslFlags = 0,
        });
        await File.WriteAllTextAsync(state, JsonSerializer.Serialize(new { Sites = new[] { new { Name = "site1", Bindings = bindings } } }));
        Environment.SetEnvironmentVariable("MWA_STATE_FILE", state);
        using var agent = new AgentUnderTest(Path.Combine(_directory, "vault"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ca = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var (material, thumbprint) = await agent.IssueAsync(ca, key, "");

        var deployed = await agent.RunAsync(new DeployCertificateCommand(
            new TargetBinding("agent-1", "iis", "site1", "localhost", port), material, new ExpectedCertificate("01", thumbprint)));

        Assert.False(deployed.Success);
        Assert.StartsWith("iis-neighbor-binding-without-sni", deployed.Error);
        // No certificate was bound anywhere: the neighbour keeps its own.
        using var after = new Microsoft.Web.Administration.ServerManager();
        Assert.Equal([hash], after.Sites["site1"]!.Bindings.Where(b => b.CertificateHash is not null).Select(b => Convert.ToHexString(b.CertificateHash!)));
    }
}
