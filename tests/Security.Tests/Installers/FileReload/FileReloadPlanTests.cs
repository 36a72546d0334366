/*
 * Checks the Apache, nginx and HAProxy rewrite planners against fixed configuration texts, and how
 * canonical certificate names and paths are derived. Each planner test parses a dump into vhosts,
 * server blocks or binds. It pairs each one with the TLS directives read from the file text at its
 * line, builds a plan, and then checks four things: which entries are rewritten, which are offered
 * for adoption, which covered names are served without TLS, and when the whole plan is refused.
 * The constants below are shared by every test and never changed.
 */
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;

namespace Security.Tests.Installers.FileReload;

/// <summary>
/// The planners on configuration texts shaped like what <c>apache2ctl -S</c>, <c>nginx -T</c> and
/// haproxy.cfg give, for a certificate that covers shop.example.test and *.shop.example.test.
/// </summary>
public sealed class FileReloadPlanTests
{
    /// <summary>
    /// The certificate's names. The wildcard matches one label, so www, api and static are covered
    /// and blog.example.org is not; blog is therefore the uncovered case in the refusal checks.
    /// </summary>
    private static readonly string[] Names = ["shop.example.test", "*.shop.example.test"];
    /// <summary>
    /// The certificate file a deploy writes. An uncovered entry that already names this path is
    /// what makes a plan refuse.
    /// </summary>
    private const string Canonical = "/etc/orbit/certs/shop.example.test.pem";
    private const string CanonicalKey = "/etc/orbit/private/shop.example.test.key";
    /// <summary>
    /// No site has been handed over by the operator, so the target's own site is only offered, not
    /// rewritten.
    /// </summary>
    private static readonly HashSet<string> NoneAdopted = [];

    private const string ApacheFile = """
        <VirtualHost 127.0.0.1:443>
            ServerName shop.example.test
            SSLEngine on
            SSLCertificateFile /etc/ssl/shop.pem
            SSLCertificateKeyFile /etc/ssl/shop.key
        </VirtualHost>
        <VirtualHost 127.0.0.1:443>
            ServerName www.shop.example.test
            # orbit-clm-cert: www.shop.example.test
            SSLCertificateFile /etc/orbit/certs/www.shop.example.test.pem
            SSLCertificateKeyFile /etc/orbit/private/www.shop.example.test.key
        </VirtualHost>
        <VirtualHost 127.0.0.1:443>
            ServerName api.shop.example.test
            SSLCertificateFile /etc/ssl/api.pem
            SSLCertificateKeyFile /etc/ssl/api.key
        </VirtualHost>
        <VirtualHost 127.0.0.1:80>
            ServerName static.shop.example.test
            ServerAlias www.shop.example.test
        </VirtualHost>
        <VirtualHost 127.0.0.1:80>
            ServerName blog.example.org
        </VirtualHost>
        """;

    /// <summary>
    /// Shaped like apache2ctl -S output. The alias line belongs to the static vhost above it, which
    /// is how www shows up as a plain port 80 name as well.
    /// </summary>
    private const string ApacheDump = """
        VirtualHost configuration:
        127.0.0.1:443          is a NameVirtualHost
                 default server shop.example.test (/etc/apache2/sites-enabled/shop.conf:1)
                 port 443 namevhost shop.example.test (/etc/apache2/sites-enabled/shop.conf:1)
                 port 443 namevhost www.shop.example.test (/etc/apache2/sites-enabled/shop.conf:7)
                 port 443 namevhost api.shop.example.test (/etc/apache2/sites-enabled/shop.conf:13)
        127.0.0.1:80           is a NameVirtualHost
                 default server static.shop.example.test (/etc/apache2/sites-enabled/shop.conf:18)
                 port 80 namevhost static.shop.example.test (/etc/apache2/sites-enabled/shop.conf:18)
                         alias www.shop.example.test
                 port 80 namevhost blog.example.org (/etc/apache2/sites-enabled/shop.conf:22)
        ServerRoot: "/etc/apache2"
        """;

    [Fact]
    public void Apache_plan_rewrites_orbit_vhosts_offers_the_target_and_reports_plain_covered_names()
    {
        var vhosts = ApacheVirtualHostDump.Parse(ApacheDump)
            .Select(v => (v, ApacheVhostTlsDirectives.Read(ApacheFile, v.ConfigLine))).ToList();

        // Arguments after the names: the canonical name, the canonical cert and key paths, the
        // target site, and the adopted site names.
        var plan = ApacheVhostRewritePlan.Build(vhosts, Names, "shop.example.test", Canonical, CanonicalKey, "shop.example.test", NoneAdopted);

        Assert.Null(plan.RefusalReason);
        // Only www is rewritten, because it alone carries the marker comment. Shop and api keep
        // their /etc/ssl certificates.
        Assert.Equal(["www.shop.example.test"], plan.ToRewrite.Select(r => r.Vhost.ServerName));
        // The target's own site, served by someone else's certificate, is offered, not rewritten.
        Assert.Equal([new SitioAdoptable("shop.example.test", "/etc/ssl/shop.pem")], plan.Adoptables);
        // www is served with TLS by the rewritten vhost, so only static is reported.
        Assert.Equal(["static.shop.example.test"], plan.CoveredNamesWithoutTls);

        // A wildcard certificate leaves a vhost that carries a more specific Orbit certificate alone.
        var wildcard = ApacheVhostRewritePlan.Build(vhosts, Names, "wildcard.shop.example.test",
            "/etc/orbit/certs/wildcard.shop.example.test.pem", "/etc/orbit/private/wildcard.shop.example.test.key", "shop.example.test", NoneAdopted);
        // The wildcard name is less specific than the www certificate that vhost carries, so
        // nothing is rewritten.
        Assert.Empty(wildcard.ToRewrite);
        // The vhost left alone is reported here rather than silently dropped.
        Assert.Equal(["www.shop.example.test"], wildcard.SkippedMoreSpecific.Select(v => v.ServerName));

        // The operator has handed the target's site over: it is rewritten too.
        var adopted = ApacheVhostRewritePlan.Build(vhosts, Names, "shop.example.test", Canonical, CanonicalKey, "shop.example.test",
            new HashSet<string> { "shop.example.test" });
        // Adopting the target adds shop to the rewrites, ahead of www, matching their order in the
        // dump.
        Assert.Equal(["shop.example.test", "www.shop.example.test"], adopted.ToRewrite.Select(r => r.Vhost.ServerName));

        // An uncovered vhost already pointing at the file this deploy writes refuses the whole plan.
        var blog = vhosts.Select(e => e.v).Single(v => v.ServerName == "blog.example.org");
        // Blog is appended a second time, now with directives whose certificate file is Canonical.
        // Because blog is not in Names, writing that file would change what an uncovered site
        // serves.
        var refused = ApacheVhostRewritePlan.Build([.. vhosts, (blog, new VhostTlsDirectives(Canonical, null, null, null))],
            Names, "shop.example.test", Canonical, CanonicalKey, "shop.example.test", NoneAdopted);
        Assert.Equal(ApacheVhostRewritePlan.SharedPathRefusal, refused.RefusalReason);
        // A refusal empties the rewrites, even though www would qualify on its own.
        Assert.Empty(refused.ToRewrite);
    }

    /// <summary>
    /// Shaped like nginx -T output: each file is printed after its "# configuration file" header.
    /// The http block in nginx.conf holds only an include, so every server block comes from the
    /// shop file.
    /// </summary>
    private const string NginxDump = """
        # configuration file /etc/nginx/nginx.conf:
        events {}
        http {
            include /etc/nginx/sites-enabled/*;
        }

        # configuration file /etc/nginx/sites-enabled/shop:
        server {
            listen 80;
            server_name static.shop.example.test www.shop.example.test;
        }

        server {
            listen 443 ssl;
            server_name www.shop.example.test;
            # orbit-clm-cert: shop.example.test
            ssl_certificate /etc/orbit/certs/shop.example.test.pem;
            ssl_certificate_key /etc/orbit/private/shop.example.test.key;
        }

        server {
            listen 443 ssl;
            server_name shop.example.test;
            ssl_certificate /etc/ssl/shop.pem;
            ssl_certificate_key /etc/ssl/shop.key;
        }

        server {
            listen 443 ssl;
            server_name api.shop.example.test;
            ssl_certificate /etc/ssl/api.pem;
            ssl_certificate_key /etc/ssl/api.key;
        }

        server {
            listen 443 ssl;
            server_name blog.example.org;
            ssl_certificate /etc/ssl/blog.pem;
            ssl_certificate_key /etc/ssl/blog.key;
        }

        """;

    [Fact]
    public void Nginx_plan_rewrites_orbit_blocks_offers_the_target_and_refuses_a_shared_file()
    {
        // nginx -T prints each file after its "# configuration file" line: the file text is what follows it.
        var fileText = NginxDump[(NginxDump.IndexOf("shop:\n", StringComparison.Ordinal) + "shop:\n".Length)..];
        // ConfigLine is read against the shop file's own text rather than the whole dump, matching
        // how the blocks sit in that file.
        var blocks = NginxConfigDump.Parse(NginxDump).ServerBlocks
            .Select(b => (b, NginxServerTlsDirectives.Read(fileText, b.ConfigLine))).ToList();
        // Five blocks: the port 80 block counts even though it has no TLS directives.
        Assert.Equal(5, blocks.Count);

        var plan = NginxServerRewritePlan.Build(blocks, Names, "shop.example.test", Canonical, CanonicalKey, "shop.example.test", NoneAdopted);

        Assert.Null(plan.RefusalReason);
        // The www block has the marker and the paths under /etc/orbit. Its marker names
        // shop.example.test, unlike the Apache one, and it is still the only block rewritten.
        Assert.Equal(["www.shop.example.test"], plan.ToRewrite.Select(r => r.Bloque.ServerName));
        // The target site serves /etc/ssl/shop.pem, so it is offered together with that path.
        Assert.Equal([new SitioAdoptable("shop.example.test", "/etc/ssl/shop.pem")], plan.Adoptables);
        // Www is served with TLS by the rewritten block, so only static, which listens on port 80
        // alone, is reported.
        Assert.Equal(["static.shop.example.test"], plan.CoveredNamesWithoutTls);

        // blog.example.org is not covered; if it used the file this deploy writes, nothing is rewritten.
        var refused = NginxServerRewritePlan.Build(blocks, Names, "shop.example.test", "/etc/ssl/blog.pem", CanonicalKey,
            "shop.example.test", NoneAdopted);
        // Passing blog's own certificate path as the canonical path makes the deploy's file one
        // that the uncovered blog.example.org already uses.
        Assert.Equal("vhost-path-shared-with-uncovered-name", refused.RefusalReason);
        Assert.Empty(refused.ToRewrite);
    }

    /// <summary>
    /// Linea counts from 1: bind :80 is 4, :443 is 5, :8443 is 6, :9443 is 7, :10443 is 8 and
    /// :11443 (a directory) is 9.
    /// </summary>
    private const string HAProxyConfig = """
        global
            daemon
        frontend web
            bind :80
            bind :443 ssl crt /etc/ssl/old.pem alpn h2,http/1.1
            bind :8443 ssl crt /etc/orbit/certs/www.shop.example.test.pem
            bind :9443 ssl crt /etc/orbit/certs/blog.example.org.pem
            bind :10443 ssl crt /etc/ssl/other.pem
            bind :11443 ssl crt /etc/haproxy/certs/
        backend app
            server a 127.0.0.1:8080
        """;

    [Fact]
    public void HAProxy_plan_rewrites_the_target_port_and_covered_orbit_binds_and_keeps_the_rest_of_the_line()
    {
        var binds = HAProxyConfigParser.Parse(HAProxyConfig);

        // The two trailing arguments are the managed certificate directory and the target port.
        var plan = HAProxyBindRewritePlan.Build(binds, Names, Canonical, "/etc/orbit/certs", 443);

        // Linea 5 is the target port 443, rewritten although its certificate lies outside the
        // directory. Linea 6 names a covered file inside it. The :9443 file is managed but for
        // uncovered blog.example.org, and :11443 names a directory; neither of these is rewritten.
        Assert.Equal([5, 6], plan.ToRewrite.Select(r => r.Bind.Linea));
        // A certificate outside Orbit's directory on another port is only reported.
        Assert.Equal([new SitioAdoptable("web", "/etc/ssl/other.pem")], plan.Adoptables);

        // Rewrite takes the 1-based Linea 5. After Split('\n') that line sits at index 4.
        var rewritten = HAProxyBindRewriter.Rewrite(HAProxyConfig, 5, Canonical).Split('\n');
        // Only the path after crt changes; the indentation and the alpn option after it stay.
        Assert.Equal($"    bind :443 ssl crt {Canonical} alpn h2,http/1.1", rewritten[4]);
        // Every other line is unchanged, in the same order.
        Assert.Equal(HAProxyConfig.Split('\n').Where((_, i) => i != 4), rewritten.Where((_, i) => i != 4));
        // Linea 4 is bind :80 with no crt to replace, so Rewrite throws instead of adding one.
        Assert.Throws<InvalidOperationException>(() => HAProxyBindRewriter.Rewrite(HAProxyConfig, 4, Canonical));
    }

    /// <summary>
    /// The CN is lowercased, and a leading "*." becomes "wildcard.". With no CN, the IP address
    /// from the SAN is used with ':' turned into '_', so 2001:db8::1 becomes 2001_db8__1.
    /// </summary>
    [Theory]
    [InlineData("CN=Shop.Example.Test", null, "shop.example.test")]
    [InlineData("CN=*.shop.example.test", null, "wildcard.shop.example.test")]
    [InlineData("O=No Name", "2001:db8::1", "2001_db8__1")]
    public void Canonical_name_comes_from_the_certificate(string subject, string? ip, string expected)
    {
        Assert.Equal(expected, CanonicalCertificatePaths.NameFor(TestCertificates.Issue(subject, ip: ip).Pem));
    }

    [Fact]
    public void Canonical_paths_come_from_the_connection_directories_unless_paths_are_declared()
    {
        // One directory ends with a slash and one does not; both yield a single separator. For
        // example, "/srv/tls/" plus "shop" gives /srv/tls/shop.pem and /srv/keys/shop.key, with
        // the last flag true.
        var canonical = new FileReloadConnection { CertDirectory = "/srv/tls/", KeyDirectory = "/srv/keys" };
        Assert.Equal(new CertificateFileSet("/srv/tls/shop.pem", "/srv/keys/shop.key", null, true),
            CanonicalCertificatePaths.Resolve(canonical, "shop"));
        // With no directories, both files fall under /etc/orbit/certs. A combined bundle puts the
        // key into the certificate's own file.
        Assert.Equal(new CertificateFileSet("/etc/orbit/certs/shop.pem", "/etc/orbit/certs/shop.pem", null, true),
            CanonicalCertificatePaths.Resolve(new FileReloadConnection(), "shop", combinedBundle: true));

        var declared = new FileReloadConnection { CertPath = "/etc/ssl/a.pem", KeyPath = "/etc/ssl/a.key", ChainPath = "/etc/ssl/ca.pem" };
        // Declared paths are used as given, with the chain kept, the name ignored and the flag
        // false. combinedBundle does not merge declared key and certificate.
        Assert.Equal(new CertificateFileSet("/etc/ssl/a.pem", "/etc/ssl/a.key", "/etc/ssl/ca.pem", false),
            CanonicalCertificatePaths.Resolve(declared, string.Empty, combinedBundle: true));

        // A declared certificate with an empty key path fails with the published reason
        // key-path-missing.
        Assert.Equal("key-path-missing", Assert.Throws<TargetOperationFailedException>(
            () => CanonicalCertificatePaths.Resolve(declared with { KeyPath = "" }, "shop")).Published);
        // A key path with no certificate path fails with cert-path-missing.
        Assert.Equal("cert-path-missing", Assert.Throws<TargetOperationFailedException>(
            () => CanonicalCertificatePaths.Resolve(new FileReloadConnection { KeyPath = "/etc/ssl/a.key" }, "shop")).Published);
    }
}
