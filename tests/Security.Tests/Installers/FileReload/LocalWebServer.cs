using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Security.Tests.Installers.FileReload;

/// <summary>
/// Debian's apache2, nginx or haproxy as the host of a FileReload target, without systemd: started by its own
/// control command on a free loopback port, serving <see cref="Site"/> with a certificate of the test's own (the
/// one before Orbit) from <see cref="CertPath"/>/<see cref="KeyPath"/> (HAProxy: one bundle at <see cref="CertPath"/>),
/// and stopped at dispose. Apache runs as an instance of its own, Debian's way of running several
/// (<c>APACHE_CONFDIR</c>: a copy of /etc/apache2 with its own ports, site, pid and logs); nginx and haproxy run with a
/// configuration file of their own, or nginx in a container of the docker stand-in with the directory mounted at
/// /etc/nginx. <see cref="ReloadCommand"/> and <see cref="ConfigTestCommand"/> are the shell lines for the connection.
/// Needs root, as CI runs.
/// </summary>
internal sealed class LocalWebServer : IAsyncDisposable
{
    public const string Site = "site1.example.test";

    private readonly string? _container;
    private readonly string _stop;
    private readonly (string File, string Text)? _restore;

    private LocalWebServer(string product, string directory, string seenAs, int port, string configFile, string? container,
        string reload, string configTest, string stop, (string, string)? restore)
    {
        Product = product;
        Directory = directory;
        SeenAs = seenAs;
        Port = port;
        ConfigFile = configFile;
        _container = container;
        ReloadCommand = reload;
        ConfigTestCommand = configTest;
        _stop = stop;
        _restore = restore;
    }

    public string Product { get; }
    /// <summary>The server's directory on this host.</summary>
    public string Directory { get; }
    /// <summary>The same directory as the server sees it (in a container, /etc/nginx).</summary>
    public string SeenAs { get; }
    public int Port { get; }
    /// <summary>The file that names the certificate: the vhost, nginx.conf or haproxy.cfg.</summary>
    public string ConfigFile { get; }
    public string CertPath => SeenAs + "/site.pem";
    public string KeyPath => SeenAs + "/site.key";
    public string ReloadCommand { get; }
    public string ConfigTestCommand { get; }
    /// <summary>The Apache instance's configuration directory (what <c>APACHE_CONFDIR</c> names).</summary>
    public string ApacheConfDir => Path.Combine(Directory, "apache2");

    /// <summary>
    /// Starts <paramref name="product"/> with a TLS site on a free port. <paramref name="haproxyConfig"/> names an
    /// existing haproxy.cfg to run instead (its text comes back at dispose), where the site is served in clear on
    /// <see cref="Port"/>.
    /// </summary>
    public static async Task<LocalWebServer> StartAsync(string product, string? container = null, string? haproxyConfig = null)
    {
        var dir = System.IO.Directory.CreateTempSubdirectory("filereload-" + product.ToLowerInvariant() + "-").FullName;
        var seenAs = container is null ? dir : "/etc/nginx";
        var port = LoopbackPort.Free();
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        using (var cert = new CertificateRequest("CN=" + Site, key, HashAlgorithmName.SHA256)
                   .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1)))
        {
            var pem = cert.ExportCertificatePem() + "\n";
            if (product == "HAProxy") File.WriteAllText(Path.Combine(dir, "site.pem"), pem + key.ExportPkcs8PrivateKeyPem());
            else
            {
                File.WriteAllText(Path.Combine(dir, "site.pem"), pem);
                File.WriteAllText(Path.Combine(dir, "site.key"), key.ExportPkcs8PrivateKeyPem());
            }
        }

        LocalWebServer server;
        switch (product)
        {
            case "Apache":
            {
                var conf = Path.Combine(dir, "apache2");
                await ShAsync(dir, $"cp -a /etc/apache2 {Q(conf)} && rm -f {Q(conf)}/sites-enabled/* && mkdir {Q(dir)}/run {Q(dir)}/lock {Q(dir)}/log");
                File.WriteAllText(Path.Combine(conf, "envvars"), $"""
                    unset HOME
                    export APACHE_RUN_USER=www-data APACHE_RUN_GROUP=www-data LANG=C
                    export APACHE_PID_FILE={dir}/run/apache2.pid APACHE_RUN_DIR={dir}/run APACHE_LOCK_DIR={dir}/lock APACHE_LOG_DIR={dir}/log

                    """);
                File.WriteAllText(Path.Combine(conf, "ports.conf"), "# Each site says its own Listen.\n");
                var vhost = Path.Combine(conf, "sites-available", "site1.conf");
                File.WriteAllText(vhost, $"""
                    Listen 127.0.0.1:{port}
                    <VirtualHost 127.0.0.1:{port}>
                        ServerName {Site}
                        SSLEngine on
                        SSLCertificateFile {dir}/site.pem
                        SSLCertificateKeyFile {dir}/site.key
                    </VirtualHost>

                    """);
                File.CreateSymbolicLink(Path.Combine(conf, "sites-enabled", "site1.conf"), "../sites-available/site1.conf");
                var env = $"APACHE_CONFDIR={Q(conf)} ";
                await ShAsync(dir, env + "a2enmod -q ssl");
                server = new(product, dir, seenAs, port, vhost, null, env + "apache2ctl -k graceful", env + "apachectl configtest",
                    env + "apache2ctl -k stop", null);
                await ShAsync(dir, env + "apache2ctl -k start");
                break;
            }
            case "Nginx":
            {
                var config = Path.Combine(dir, "nginx.conf");
                System.IO.Directory.CreateDirectory(Path.Combine(dir, "run"));
                File.WriteAllText(config, $$"""
                    pid {{(container is null ? dir + "/run" : "/run")}}/nginx.pid;
                    error_log stderr;
                    events {}
                    http {
                        access_log off;
                        server {
                            listen 127.0.0.1:{{port}} ssl;
                            server_name {{Site}};
                            ssl_certificate {{seenAs}}/site.pem;
                            ssl_certificate_key {{seenAs}}/site.key;
                            return 200;
                        }
                    }

                    """);
                if (container is null)
                {
                    var c = $"nginx -c {Q(config)}";
                    server = new(product, dir, seenAs, port, config, null, c + " -s reload", $"nginx -t -q -c {Q(config)}", c + " -s stop", null);
                    await ShAsync(dir, c);
                }
                else
                {
                    // What the container's own nginx runs: its /etc/nginx/nginx.conf, pid in its /run.
                    server = new(product, dir, seenAs, port, config, container, "nginx -s reload", "nginx -t", "", null);
                    await DockerStub.RunAsync("run", "-d", "--name", container, "-v", dir + ":/etc/nginx", "-v", dir + "/run:/run",
                        "nginx:stable", "nginx", "-g", "daemon off;");
                }
                break;
            }
            case "HAProxy":
            {
                var config = haproxyConfig ?? Path.Combine(dir, "haproxy.cfg");
                var original = haproxyConfig is null ? null : File.ReadAllText(haproxyConfig);
                var bind = original is null ? $"bind 127.0.0.1:{port} ssl crt {dir}/site.pem" : $"bind 127.0.0.1:{port}";
                // A configuration of our own, or the given one with the site appended (served in clear).
                File.WriteAllText(config, (original ?? """
                    global
                    defaults
                        mode http
                        timeout connect 5s
                        timeout client 5s
                        timeout server 5s

                    """) + $"""

                    frontend site1
                        {bind}
                        http-request return status 200

                    """);
                System.IO.Directory.CreateDirectory("/run/haproxy"); // Debian's haproxy.cfg keeps its stats socket there
                var c = $"haproxy -D -p {Q(dir)}/haproxy.pid -f {Q(config)}";
                server = new(product, dir, seenAs, port, config, null, c + $" -sf $(cat {Q(dir)}/haproxy.pid)",
                    $"haproxy -c -q -f {Q(config)}", $"kill $(cat {Q(dir)}/haproxy.pid)",
                    original is null ? null : (haproxyConfig!, original));
                await ShAsync(dir, c);
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(product), product, null);
        }

        await server.WaitAsync(open: true);
        return server;
    }

    /// <summary>Asserts that 127.0.0.1 at <paramref name="port"/> (this server's port by default) serves
    /// <paramref name="expected"/>. After a graceful reload an old worker may still answer for a moment,
    /// so it probes again for up to 10 s before it fails.</summary>
    public async Task AssertServesAsync(string expected, int? port = null)
    {
        string? served = null;
        for (var i = 0; i < 20 && served != expected; i++)
        {
            if (i > 0) await Task.Delay(500);
            served = await ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", port ?? Port, CancellationToken.None);
        }
        Assert.Equal(expected, served);
    }

    /// <summary>The thumbprint of the first certificate in the PEM file at <paramref name="path"/> on this host.</summary>
    public static string FileThumbprint(string path) =>
        Convert.ToHexString(SHA256.HashData(X509Certificate2.CreateFromPem(File.ReadAllText(path)).RawData));

    public static string Q(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>Waits until the port takes connections (or, with <paramref name="open"/> false, refuses them).</summary>
    private async Task WaitAsync(bool open)
    {
        for (var i = 0; i < 200; i++)
        {
            using var tcp = new TcpClient();
            try { await tcp.ConnectAsync(IPAddress.Loopback, Port); if (open) return; }
            catch (SocketException) { if (!open) return; }
            await Task.Delay(100);
        }
        throw new InvalidOperationException($"{Product} did not {(open ? "listen" : "stop listening")} on {Port}; see {Directory}");
    }

    /// <summary>Runs <paramref name="command"/> with its output in the log of <paramref name="dir"/> (a daemon it
    /// starts keeps that file, not this process's pipes).</summary>
    private static async Task ShAsync(string dir, string command)
    {
        var log = Path.Combine(dir, "control.log");
        using var process = Process.Start("/bin/sh", ["-c", $"{{ {command}; }} </dev/null >>{Q(log)} 2>&1"]);
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{command}: exit {process.ExitCode}: {await File.ReadAllTextAsync(log)}");
    }

    public async ValueTask DisposeAsync()
    {
        if (_container is not null) await DockerStub.RunAsync("rm", "-f", _container);
        else await ShAsync(Directory, _stop);
        await WaitAsync(open: false);
        if (_restore is { } r) await File.WriteAllTextAsync(r.File, r.Text);
        System.IO.Directory.Delete(Directory, recursive: true);
    }
}
