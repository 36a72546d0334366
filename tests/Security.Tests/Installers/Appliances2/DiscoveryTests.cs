using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Devices;
using Security.Tests.Agent;

namespace Security.Tests.Installers.Appliances2;

/// <summary>
/// discoverTarget through the agent for Kubernetes, F5 and FortiWeb, each against its stand-in in stubs/Devices
/// seeded with the objects the discoverer turns into sites; a wrong credential first.
/// </summary>
public sealed class DiscoveryTests : IDisposable
{
    private readonly AgentUnderTest _agent = AgentUnderTest.InTempDirectory("discovery-tests-");

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// The connection is stored again on every call under the same vault key, so the call with the
    /// right credential replaces the wrong one stored just before it.
    /// </summary>
    private async Task<AgentCommandResult> DiscoverAsync(string targetType, string vaultKey, object connection)
    {
        await _agent.StoreConnectionAsync(vaultKey, targetType, "target-connection:create", connection);
        return await _agent.RunAsync(new DiscoverTargetCommand(new TargetBinding("agent-1", targetType, "site1", "127.0.0.1", 443)));
    }

    private static IReadOnlyList<DiscoveredVirtualHost> Sites(AgentCommandResult result)
    {
        // Success is asserted first, with the error as the message, so a failed discovery shows
        // the agent's token instead of failing on deserialization.
        Assert.True(result.Success, result.Error);
        return result.Data!.Value.Deserialize<DiscoveryReport>()!.VirtualHosts;
    }

    /// <summary>
    /// Keys are sorted before joining, so the order the discoverer fills the map in does not
    /// matter: secretName=web-tls and namespace=shop always become
    /// "namespace=shop,secretName=web-tls".
    /// </summary>
    private static string Location(DiscoveredVirtualHost site) => string.Join(",", site.Ubicacion!.OrderBy(u => u.Key).Select(u => $"{u.Key}={u.Value}"));

    /// <summary>The API server's certificate (the stand-in's, self-signed), as the CaCertPem the client trusts.</summary>
    private static async Task<string> CaOfAsync(RunningDevice device)
    {
        var served = await ServedCertificateProbe.ObserveAsync("127.0.0.1", device.Port, default);
        return PemEncoding.WriteString("CERTIFICATE", served.HojaServida!);
    }

    private async Task<AgentCommandResult> DiscoverKubernetesAsync(RunningDevice device, string token)
        => await DiscoverAsync("Kubernetes", "kubernetes-conn:site1",
            new { ApiServerUrl = device.Url, Token = token, CaCertPem = await CaOfAsync(device), Namespace = "", SecretName = "" });

    [Fact]
    public async Task Kubernetes_lists_each_ingress_host_with_its_namespace_and_secret()
    {
        await using var device = await DevicesProgram.StartAsync(["kubernetes", "--token", "k8s-t0ken"]);
        var k8s = (KubernetesDevice)device.Device;
        // One ingress has two rule hosts and one TLS-only host, all on web-tls, and each becomes
        // its own site. The second ingress has no secret, so its site's location has only a
        // namespace.
        k8s.AddIngress("shop", "web", ["www.example.test", "api.example.test"], "web-tls", "tls-only.example.test");
        k8s.AddIngress("blog", "plain", ["blog.example.test"], secret: null);

        // A rejected token yields an RBAC error token, not a connection failure.
        Assert.Equal("k8s-rbac-forbidden=Il", (await DiscoverKubernetesAsync(device, "wrong")).Error);

        var sites = Sites(await DiscoverKubernetesAsync(device, "k8s-t0ken"));
        Assert.Equal(
            ["www.example.test 443 namespace=shop,secretName=web-tls", "api.example.test 443 namespace=shop,secretName=web-tls",
             "tls-only.example.test 443 namespace=shop,secretName=web-tls", "blog.example.test 443 namespace=blog"],
            sites.Select(s => $"{s.Name} {s.Port} {Location(s)}"));
    }

    [Fact]
    public async Task Kubernetes_lists_no_more_than_2000_sites()
    {
        // A single ingress with 2001 hosts, h0 through h2000, is one more than the discoverer
        // returns.
        await using var device = await DevicesProgram.StartAsync(["kubernetes", "--token", "k8s-t0ken"]);
        ((KubernetesDevice)device.Device).AddIngress("shop", "many", [.. Enumerable.Range(0, 2001).Select(i => $"h{i}.example.test")], "many-tls");

        var sites = Sites(await DiscoverKubernetesAsync(device, "k8s-t0ken"));

        Assert.Equal(2000, sites.Count);
        // The last site kept is h1999: the list is cut in order, and only h2000 is dropped.
        Assert.Equal("h1999.example.test", sites[^1].Name);
    }

    [Fact]
    public async Task F5_lists_the_client_ssl_profiles_attached_to_virtual_servers_in_the_partition()
    {
        await using var device = await DevicesProgram.StartAsync(["f5", "--username", "admin", "--password", "f5-Adm1n",
            "--virtuals", "/Common/vs_web:443:/Common/web_ssl:www.example.test"]);
        var f5 = (F5Device)device.Device;
        // unused_ssl is attached to no virtual server, and other_ssl lives outside /Common.
        // Neither yields a site, and neither does vs_other, which sits in /Other.
        f5.AddProfile("/Common/api_ssl", "api.example.test");
        f5.AddProfile("/Common/unused_ssl", "unused.example.test");
        f5.AddProfile("/Other/other_ssl", "other.example.test");
        // vs_api also carries the /Other profile and a non-SSL profile; only api_ssl becomes a
        // site. Location values drop the partition prefix.
        f5.AddVirtual("/Common/vs_api", 8443, "/Common/api_ssl", "/Other/other_ssl", "/Common/http");
        f5.AddVirtual("/Other/vs_other", 443, "/Common/web_ssl");
        object Connection(string password) => new { Host = $"127.0.0.1:{device.Port}", Username = "admin", Password = password, ManagementCertThumbprint = device.CertificateSha256 };

        // A wrong password surfaces as a generic HTTP failure, unlike Kubernetes' specific token.
        Assert.Equal("installer-http-failed", (await DiscoverAsync("F5-BIGIP", "f5-conn:site1", Connection("wrong"))).Error);

        var sites = Sites(await DiscoverAsync("F5-BIGIP", "f5-conn:site1", Connection("f5-Adm1n")));
        Assert.Equal(
            ["www.example.test clientSslProfile=web_ssl,virtualServer=vs_web", "api.example.test clientSslProfile=api_ssl,virtualServer=vs_api"],
            sites.Select(s => $"{s.Name} {Location(s)}"));
        // The site's port is the virtual server's port, 8443 here, not the binding's 443.
        Assert.Equal(8443, sites[1].Port);
    }

    [Fact]
    public async Task FortiWeb_lists_https_policies_and_their_sni_entries()
    {
        await using var device = await DevicesProgram.StartAsync(["fortiweb", "--username", "admin", "--password", "fw-Adm1n"]);
        var fortiweb = (FortiWebDevice)device.Device;
        fortiweb.AddPolicy("web", https: true, sniTable: "sni-web");
        fortiweb.AddPolicy("strict", https: true, sniTable: "sni-strict", sniStrict: true);
        fortiweb.AddPolicy("le", https: true, letsEncrypt: true);
        fortiweb.AddPolicy("http-only", https: false);
        fortiweb.AddSni("sni-web", "www.example.test");
        fortiweb.AddSni("sni-web", "*.shop.example.test");
        fortiweb.AddSni("sni-web", "^api[0-9]+\\.example\\.test$", regex: true);
        // This entry is one of the sites the expected list leaves out.
        fortiweb.AddSni("sni-web", "le.example.test", letsEncrypt: true);
        fortiweb.AddSni("sni-strict", "strict.example.test");
        object Connection(string password) => new { Host = $"127.0.0.1:{device.Port}", Username = "admin", Password = password, ManagementCertThumbprint = device.CertificateSha256 };

        Assert.Equal("installer-http-failed", (await DiscoverAsync("FortiWeb", "fortiweb-conn:site1", Connection("wrong"))).Error);

        var result = await DiscoverAsync("FortiWeb", "fortiweb-conn:site1", Connection("fw-Adm1n"));
        // Strict SNI and a Let's Encrypt certificate keep the policy itself off; a wildcard entry has no name; a
        // regular expression and an entry whose certificate comes from elsewhere are no sites.
        Assert.Equal(
            [" policy=web", "www.example.test policy=web,sniDomain=www.example.test", " policy=web,sniDomain=*.shop.example.test",
             "strict.example.test policy=strict,sniDomain=strict.example.test"],
            Sites(result).Select(s => $"{s.Name} {Location(s)}"));
        Assert.Equal("v7.4.3,build0611", result.Data!.Value.Deserialize<DiscoveryReport>()!.ProductVersion);
    }
}
