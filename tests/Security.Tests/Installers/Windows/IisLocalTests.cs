using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Windows;

/// <summary>
/// IIS in local mode (no stored connection) through <c>AddAgent</c>: IisSiteManager over the Microsoft.Web.Administration
/// stand-in (stubs/Microsoft.Web.Administration, its sites and bindings in the JSON file MWA_STATE_FILE names).
/// </summary>
public sealed class IisLocalTests
{
    [Fact]
    public async Task Local_bindings_are_read_with_their_address_sni_and_hash_so_the_neighbour_check_fires()
    {
        using var agent = AgentUnderTest.InTempDirectory("iis-local-");
        var port = LoopbackPort.Free();
        var hash = Convert.ToHexString(SHA1.HashData(RandomNumberGenerator.GetBytes(16)));
        var state = Path.Combine(agent.Directory, "applicationHost.json");
        // The own binding has no certificate yet (reading one would need LocalMachine\My, which only Windows has).
        var bindings = new[] { ("localhost", (string?)null), ("shop.example.test", hash) }.Select(b => new
        {
            Protocol = "https", BindingInformation = $"*:{port}:{b.Item1}", CertificateHash = b.Item2, CertificateStoreName = "My", SslFlags = 0,
        });
        await File.WriteAllTextAsync(state, JsonSerializer.Serialize(new { Sites = new[] { new { Name = "site1", Bindings = bindings } } }));
        Environment.SetEnvironmentVariable("MWA_STATE_FILE", state);
        var (material, thumbprint) = await agent.IssueAsync("");

        var deployed = await agent.RunAsync(new DeployCertificateCommand(
            new TargetBinding("agent-1", "iis", "site1", "localhost", port), material, new ExpectedCertificate("01", thumbprint)));

        Assert.False(deployed.Success);
        Assert.StartsWith("iis-neighbor-binding-without-sni", deployed.Error);
        // No certificate was bound anywhere: the neighbour keeps its own.
        using var after = new Microsoft.Web.Administration.ServerManager();
        Assert.Equal([hash], after.Sites["site1"]!.Bindings.Where(b => b.CertificateHash is not null).Select(b => Convert.ToHexString(b.CertificateHash!)));
    }
}
