/*
 * Reads and changes IIS HTTPS bindings and the LocalMachine\My certificate store in-process,
 * through ServerManager and X509Store. Each IIS method opens its own ServerManager and disposes it
 * on return, so no state is shared between calls, and edits persist only once CommitChanges runs.
 * Bindings are matched on the https protocol, the port and a case-insensitive host header, and
 * only the first match is used. Thumbprints come back as uppercase hex from Convert.ToHexString.
 */
using System.Net;
using ControlPlane.Core.Security;
using Microsoft.Web.Administration;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.Iis;

/// <summary>
/// Agent-side implementation of IIS SSL orchestration via Microsoft.Web.Administration.
/// <para>This runs inside the agent (on Windows with IIS). It is Windows-specific and
/// implements <see cref="IIisBindingEnumerator"/> and <see cref="IIisSiteManager"/>.</para>
/// </summary>
public sealed class IisSiteManager : IIisBindingEnumerator, IIisSiteManager
{
    // -----------------------------------------------------------------
    // IIisBindingEnumerator
    // -----------------------------------------------------------------
    public IReadOnlyList<IisHttpsBinding> EnumerateHttpsBindings()
    {
        using var sm = new ServerManager();
        var list = new List<IisHttpsBinding>();
        foreach (var site in sm.Sites)
        {
            // Bindings without an EndPoint are skipped, which is what makes the null-forgiving
            // EndPoint access below hold.
            foreach (var binding in site.Bindings.Where(b => b.Protocol == "https" && b.EndPoint != null))
            {
                // IIS binding.Host is the host header (may be empty). SNI, address and hash as the WsMan script reads them.
                list.Add(new IisHttpsBinding(site.Name, binding.Host ?? string.Empty, binding.EndPoint!.Port,
                    (binding.SslFlags & SslFlags.Sni) == SslFlags.Sni, binding.EndPoint.Address.ToString(),
                    binding.CertificateHash is { Length: > 0 } hash ? Convert.ToHexString(hash) : null));
            }
        }
        return list;
    }

    // -----------------------------------------------------------------
    // IIisSiteManager
    // -----------------------------------------------------------------
    public bool SiteExists(string siteName)
    {
        using var sm = new ServerManager();
        return sm.Sites[siteName] != null;
    }

    public string? GetBoundThumbprint(string siteName, string hostname, int port)
    {
        using var sm = new ServerManager();
        var site = sm.Sites[siteName];
        // A missing site, a missing binding and a binding without a certificate hash all yield
        // null here.
        if (site == null) return null;
        // Host matching ignores case, so "Api" matches "api"; if several bindings match,
        // FirstOrDefault takes only the first.
        var binding = site.Bindings.FirstOrDefault(x =>
            x.Protocol == "https" && x.EndPoint != null && x.EndPoint.Port == port &&
            string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        var bytes = binding?.CertificateHash;
        // A zero-length hash gives an empty string here, while EnumerateHttpsBindings maps it to
        // null.
        return bytes != null ? Convert.ToHexString(bytes) : null;
    }

    public string ImportPfx(byte[] pfxBytes, string password)
    {
        // MachineKeySet puts the private key in the machine key container, and PersistKeySet keeps
        // it there after this object is disposed, so the stored certificate keeps a usable key.
        using var cert = new X509Certificate2(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        return cert.Thumbprint;
    }

    public int ImportIntermediates(IReadOnlyList<byte[]> intermedios)
        => ControlPlane.Core.Security.IntermediosDeWindows.ImportarEnLaMaquina(intermedios);

    public string GetCertificateSha256(string storeThumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // validOnly is false, so expired or untrusted certificates are still found.
        var hit = store.Certificates.Find(X509FindType.FindByThumbprint, storeThumbprint, validOnly: false);
        if (hit.Count == 0)
            throw new InvalidOperationException("IIS binding certificate was not found in LocalMachine/My.");
        using var cert = hit[0];
        // Hashes the DER-encoded certificate bytes, which yields a SHA-256 identity distinct from
        // the SHA-1 store thumbprint.
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    public void Bind(string siteName, string hostname, int port, string thumbprint)
    {
        using var sm = new ServerManager();
        var site = sm.Sites[siteName] ?? throw new InvalidOperationException($"IIS site '{siteName}' not found.");

        var oldBinding = site.Bindings.FirstOrDefault(x =>
            x.Protocol == "https" && x.EndPoint != null && x.EndPoint.Port == port &&
            string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        if (oldBinding != null) site.Bindings.Remove(oldBinding);

        // A thumbprint with odd length or non-hex characters throws here, before CommitChanges, so
        // the in-memory removal above is never saved.
        var hashBytes = Convert.FromHexString(thumbprint);
        // "*:port:host" binds on all IP addresses, and SslFlags.None means the binding is created
        // without SNI.
        site.Bindings.Add($"*:{port}:{hostname}", hashBytes, "My", SslFlags.None);
        // The removal and the add are written together in this single commit.
        sm.CommitChanges();
    }

    public void Unbind(string siteName, string hostname, int port)
    {
        using var sm = new ServerManager();
        var site = sm.Sites[siteName] ?? throw new InvalidOperationException($"IIS site '{siteName}' not found.");

        var old = site.Bindings.FirstOrDefault(x =>
            x.Protocol == "https" && x.EndPoint != null && x.EndPoint.Port == port &&
            string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        // A missing binding returns without committing, while a missing site has already thrown
        // above.
        if (old == null) return;
        site.Bindings.Remove(old);
        sm.CommitChanges();
    }

    public string? GetServedThumbprint(string hostname, int port)
    {
        // Caps the probe at ten seconds, and the calling thread blocks until it finishes or is
        // cancelled.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return ServedCertificateProbe.GetServedThumbprintAsync(hostname, port, cts.Token).GetAwaiter().GetResult();
    }
}
