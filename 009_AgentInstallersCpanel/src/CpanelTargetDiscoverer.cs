using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;

namespace Agent.Installers.Cpanel;

/// <summary>
/// Discovers the cPanel destination: the API version and every SSL-capable
/// virtual host with its served domains, ordered and bounded.
/// </summary>
public sealed class CpanelTargetDiscoverer : ITargetDiscoverer
{
    private ICpanelWhmClient _client;
    private IPluginVault _vault;

    public CpanelTargetDiscoverer(ICpanelWhmClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    public string TargetType => "cPanel";

    public async Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct)
    {
        // Credentials are leased per site under "cpanel-conn:" plus the site name; a failed read
        // or bad JSON aborts discovery before any API call.
        var connection = CpanelConnection.FromVaultJson(
            await _vault.Lease.ReadAsync("cpanel-conn:" + binding.SiteName, ct));
        var version = await _client.GetVersionAsync(connection, ct);
        // A failed listing publishes an empty inventory.
        var inventory = await _client.TryListSslVhostsAsync(connection, ct) ?? [];
        // Ordinal ordering before Take keeps the published list and its 2000-host cut the same
        // from run to run for the same inventory.
        var hosts = inventory.OrderBy(v => v.ServerName, System.StringComparer.Ordinal).Take(MaxVirtualHosts)
            .Select(v =>
            {
                // Every virtual host is reported on the binding's port, not on the API port the
                // connection uses.
                var port = binding.Port;
                var aliases = new System.Collections.Generic.List<string>();
                // Ordinal comparison is enough because both server name and domains were
                // lower-cased when the list was read.
                aliases.AddRange(v.Domains.Where(d => !string.Equals(d, v.ServerName, System.StringComparison.Ordinal))
                    .Take(MaxAliasesPerVirtualHost));
                return new DiscoveredVirtualHost(
                    v.ServerName,
                    port,
                    aliases);
            }).ToList();
        // A version longer than 64 characters is cut without an ellipsis; a null version stays
        // null.
        var bounded = version is { Length: > MaxVersionLength } ? version[..MaxVersionLength] : version;
        return new DiscoveryReport(bounded, System.Array.Empty<string>(), hosts);
    }

    /// <summary>Bound on the number of published virtual hosts.</summary>
    public const int MaxVirtualHosts = 2000;

    /// <summary>Bound on the published alias list per virtual host; overflow is dropped.</summary>
    public const int MaxAliasesPerVirtualHost = 100;

    /// <summary>Bound on the length of the discovered version text.</summary>
    public const int MaxVersionLength = 64;
}
