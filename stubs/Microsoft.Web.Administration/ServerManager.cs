// Stand-in for Microsoft.Web.Administration (IIS's configuration API, a Windows assembly that no package
// registry serves): only the members IisSiteManager (007) calls. Sites and bindings live in a JSON file
// instead of applicationHost.config: the file named by MWA_STATE_FILE, or
// %windir%\system32\inetsrv\config\applicationHost.json. The file holds
// {"Sites":[{"Name":"Default Web Site","Bindings":[{"Protocol":"https","BindingInformation":"*:443:www.example.test",
//   "CertificateHash":"AB12…","CertificateStoreName":"My","SslFlags":1}]}]}.
using System.Collections;
using System.Net;
using System.Text.Json;

namespace Microsoft.Web.Administration;

/// <summary>The IIS configuration read when created; <see cref="CommitChanges"/> writes it back.</summary>
public sealed class ServerManager : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string path;

    public ServerManager()
    {
        path = StatePath;
        var state = File.Exists(path) ? JsonSerializer.Deserialize<StateFile>(File.ReadAllText(path)) : null;
        Sites = new SiteCollection((state?.Sites ?? []).Select(s => new Site(s.Name,
            s.Bindings.Select(b => new Binding(b.Protocol, b.BindingInformation,
                string.IsNullOrEmpty(b.CertificateHash) ? null : Convert.FromHexString(b.CertificateHash),
                b.CertificateStoreName, (SslFlags)b.SslFlags)))).ToList());
    }

    /// <summary>Where the configuration lives: MWA_STATE_FILE, or under %windir%.</summary>
    private static string StatePath => Environment.GetEnvironmentVariable("MWA_STATE_FILE")
        ?? Path.Combine(Environment.GetEnvironmentVariable("windir") ?? AppContext.BaseDirectory,
            "system32", "inetsrv", "config", "applicationHost.json");

    public SiteCollection Sites { get; }

    public void CommitChanges()
    {
        var state = new StateFile(Sites.Select(s => new SiteState(s.Name, s.Bindings.Select(b => new BindingState(
            b.Protocol, b.BindingInformation, b.CertificateHash is null ? null : Convert.ToHexString(b.CertificateHash),
            b.CertificateStoreName, (int)b.SslFlags)).ToList())).ToList());
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(state, Json));
    }

    public void Dispose() { }

    private sealed record StateFile(List<SiteState> Sites);
    private sealed record SiteState(string Name, List<BindingState> Bindings);
    private sealed record BindingState(string Protocol, string BindingInformation, string? CertificateHash, string? CertificateStoreName, int SslFlags);
}

public sealed class SiteCollection : IEnumerable<Site>
{
    private readonly List<Site> sites;

    internal SiteCollection(List<Site> sites) => this.sites = sites;

    /// <summary>The site of that name, or null (IIS compares site names ignoring case).</summary>
    public Site? this[string name] => sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<Site> GetEnumerator() => sites.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Site
{
    internal Site(string name, IEnumerable<Binding> bindings)
    {
        Name = name;
        Bindings = new BindingCollection(bindings.ToList());
    }

    public string Name { get; }

    public BindingCollection Bindings { get; }
}

public sealed class BindingCollection : IEnumerable<Binding>
{
    private readonly List<Binding> bindings;

    internal BindingCollection(List<Binding> bindings) => this.bindings = bindings;

    /// <summary>An https binding from "address:port:host" with its certificate in that store.</summary>
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
    {
        var binding = new Binding("https", bindingInformation, certificateHash, certificateStoreName, sslFlags);
        bindings.Add(binding);
        return binding;
    }

    public void Remove(Binding element) => bindings.Remove(element);

    public IEnumerator<Binding> GetEnumerator() => bindings.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Binding
{
    internal Binding(string protocol, string bindingInformation, byte[]? certificateHash, string? certificateStoreName, SslFlags sslFlags)
    {
        Protocol = protocol;
        BindingInformation = bindingInformation;
        CertificateHash = certificateHash;
        CertificateStoreName = certificateStoreName;
        SslFlags = sslFlags;
    }

    public string Protocol { get; }

    /// <summary>"address:port:host", as IIS keeps it ("*" for all addresses).</summary>
    internal string BindingInformation { get; }

    public byte[]? CertificateHash { get; }

    internal string? CertificateStoreName { get; }

    public SslFlags SslFlags { get; }

    /// <summary>The host header: what follows the second colon.</summary>
    public string Host => Partes() is { Length: 3 } p ? p[2] : string.Empty;

    /// <summary>Address and port; "*" is every address (0.0.0.0). Null when the information does not parse.</summary>
    public IPEndPoint? EndPoint
    {
        get
        {
            var p = Partes();
            if (p.Length < 2 || !int.TryParse(p[1], out var port)) return null;
            var address = p[0] is "*" or "" ? IPAddress.Any : IPAddress.TryParse(p[0].Trim('[', ']'), out var ip) ? ip : null;
            return address is null ? null : new IPEndPoint(address, port);
        }
    }

    // An IPv6 address comes in brackets, so the port and host are the last two fields.
    private string[] Partes()
    {
        var cortes = BindingInformation.Split(':');
        return cortes.Length <= 3 ? cortes : [string.Join(':', cortes[..^2]), cortes[^2], cortes[^1]];
    }
}

[Flags]
public enum SslFlags
{
    None = 0,
    Sni = 1,
}
