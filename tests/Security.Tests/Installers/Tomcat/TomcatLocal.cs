using ControlPlane.Core.Security;

namespace Security.Tests.Installers.Tomcat;

/// <summary>
/// Debian's tomcat10 (CATALINA_HOME /usr/share/tomcat10) on a free loopback port, in a CATALINA_BASE of its
/// own under /tmp: a server.xml with one HTTPS connector that serves the PKCS#12 keystore <see cref="Keystore"/>
/// under alias "tomcat", started with catalina.sh. <see cref="ReloadCommand"/> is the shell line that restarts
/// it (stop, wait for the JVM to exit, start), to be put in the Tomcat connection's reloadCommand.
/// With a container name, the same Tomcat runs in the foreground as a container of the docker stand-in
/// (<see cref="DockerStub"/>), with the keystore's directory mounted from <see cref="KeystoreOnHost"/>'s.
/// </summary>
internal sealed class TomcatLocal : IAsyncDisposable
{
    public const string CatalinaHome = "/usr/share/tomcat10";

    private TomcatLocal(string catalinaBase, int port, string password, string? container)
    {
        Base = catalinaBase;
        Port = port;
        Password = password;
        Container = container;
    }

    public string Base { get; }
    public int Port { get; }
    public string Password { get; }
    public string? Container { get; }
    /// <summary>The keystore's path as Tomcat sees it (inside the container, if there is one).</summary>
    public string Keystore => Path.Combine(Base, "keys", "orbit.p12");
    /// <summary>The file behind <see cref="Keystore"/> on this host: in a container, the mount's source.</summary>
    public string KeystoreOnHost => Container is null ? Keystore : Path.Combine(Base, "keys-host", "orbit.p12");
    private string Script => Path.Combine(Base, "bin", "tomcat.sh");
    public string ReloadCommand => $"/bin/sh '{Script}' restart";

    /// <summary>Writes the keystore, starts Tomcat and waits until the port serves a certificate.</summary>
    public static async Task<TomcatLocal> StartAsync(byte[] keystore, string password, string? container = null)
    {
        if (!File.Exists(Path.Combine(CatalinaHome, "bin", "catalina.sh")))
            throw new InvalidOperationException("tomcat10 is not installed (apt-get install tomcat10; .ci/run does it).");

        var catalinaBase = Directory.CreateTempSubdirectory("tomcat-").FullName;
        foreach (var dir in new[] { "bin", "conf", "keys", "keys-host", "logs", "temp", "webapps", "work" })
            Directory.CreateDirectory(Path.Combine(catalinaBase, dir));
        var tomcat = new TomcatLocal(catalinaBase, LoopbackPort.Free(), password, container);

        File.Copy("/etc/tomcat10/web.xml", Path.Combine(catalinaBase, "conf", "web.xml"));
        await File.WriteAllBytesAsync(tomcat.KeystoreOnHost, keystore);
        await File.WriteAllTextAsync(Path.Combine(catalinaBase, "conf", "server.xml"), $"""
            <Server port="-1" shutdown="SHUTDOWN">
              <Service name="Catalina">
                <Connector port="{tomcat.Port}" address="127.0.0.1" protocol="org.apache.coyote.http11.Http11NioProtocol"
                           SSLEnabled="true" scheme="https" secure="true">
                  <SSLHostConfig>
                    <Certificate certificateKeystoreFile="{tomcat.Keystore}" certificateKeystoreType="PKCS12"
                                 certificateKeystorePassword="{password}" certificateKeyAlias="tomcat" />
                  </SSLHostConfig>
                </Connector>
                <Engine name="Catalina" defaultHost="localhost">
                  <Host name="localhost" appBase="webapps" unpackWARs="false" autoDeploy="false" />
                </Engine>
              </Service>
            </Server>
            """);
        // No shutdown port: stop is a SIGTERM to the pid catalina.sh wrote, then a wait for the JVM to exit
        // (SIGKILL after 20 s), so a restart never finds the port still taken.
        await File.WriteAllTextAsync(tomcat.Script, $$"""
            #!/bin/sh
            export CATALINA_HOME={{CatalinaHome}} CATALINA_BASE='{{catalinaBase}}'
            export CATALINA_PID="$CATALINA_BASE/tomcat.pid" CATALINA_OUT="$CATALINA_BASE/logs/catalina.out"
            stop() {
              [ -f "$CATALINA_PID" ] || return 0
              pid=$(cat "$CATALINA_PID"); kill "$pid" 2>/dev/null; n=0
              while kill -0 "$pid" 2>/dev/null; do n=$((n+1)); [ $n -ge 100 ] && kill -9 "$pid"; sleep 0.2; done
              rm -f "$CATALINA_PID"
            }
            case "$1" in
              start) "$CATALINA_HOME/bin/catalina.sh" start >/dev/null ;;
              stop) stop ;;
              restart) stop; "$CATALINA_HOME/bin/catalina.sh" start >/dev/null ;;
              run) exec "$CATALINA_HOME/bin/catalina.sh" run ;;
            esac
            """.Replace("\r", ""));

        if (container is null)
            await tomcat.RunScriptAsync("start");
        else
            // The JVM is the container's process (catalina.sh run execs it): docker restart stops and starts it.
            await DockerStub.RunAsync("run", "-d", "--name", container, "-v", $"{catalinaBase}/keys-host:{catalinaBase}/keys",
                "tomcat:10", "/bin/sh", tomcat.Script, "run");
        await tomcat.WaitUntilServingAsync(TimeSpan.FromSeconds(60));
        return tomcat;
    }

    /// <summary>The SHA-256 thumbprint Tomcat serves now.</summary>
    public Task<string?> ServedThumbprintAsync() =>
        ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", Port, CancellationToken.None);

    private async Task WaitUntilServingAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            try { if (await ServedThumbprintAsync() is not null) return; }
            catch (Exception) when (DateTime.UtcNow < until) { }
            catch (Exception ex)
            {
                var log = Container is null ? Path.Combine(Base, "logs", "catalina.out") : $"the docker stub's log of {Container}";
                throw new InvalidOperationException(
                    $"Tomcat did not serve on {Port}: {(File.Exists(log) ? File.ReadAllText(log) : "see " + log)}", ex);
            }
            await Task.Delay(250);
        }
    }

    private async Task RunScriptAsync(string verb)
    {
        using var process = System.Diagnostics.Process.Start("/bin/sh", [Script, verb]);
        await process.WaitForExitAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (Container is null) await RunScriptAsync("stop");
        else await DockerStub.RunAsync("rm", "-f", Container);
        Directory.Delete(Base, recursive: true);
    }
}
