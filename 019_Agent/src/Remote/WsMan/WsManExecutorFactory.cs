using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Remote.WsMan;

/// <summary>La fábrica de ejecutores WS-Man, la versión Windows.</summary>
/// <remarks>
/// Arma la CADENA del transporte y nada más: el handshake con el enlace de canal, el reintento
/// sellado, el handler, el <c>WsManExecutor</c> arriba. De los bytes de sobre no entiende nada.
/// </remarks>
public sealed class WsManExecutorFactory : IWsManExecutorFactory
{
    private static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(2);

    static WsManExecutorFactory()
    {
        // The NTLM handshake below builds its tokens with NegotiateAuthentication under this
        // switch; when it is missing, the first token can fail with 'Unsupported'.
        AppContext.SetSwitch("System.Net.Security.UseManagedNtlm", true);
    }

    /// <inheritdoc/>
    public Task<IRemoteExecutor> ConnectAsync(WsManEndpoint endpoint, CancellationToken ct)
        => endpoint.UsesTls ? ConTlsAsync(endpoint, ct) : SelladoAsync(endpoint, ct);

    /// <summary>HTTP: el mensaje entero va cifrado con SSPI, y se habla con el puerto sin TLS de punta a punta.</summary>
    private static async Task<IRemoteExecutor> SelladoAsync(WsManEndpoint endpoint, CancellationToken ct)
    {
        // With one connection per server, every message travels on the same socket.
        var socket = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        };

        var negotiator = new WsManNegotiateHandler(endpoint.Username, endpoint.Password,
            channelBindingProvider: () => null, sealMessages: true)
        {
            InnerHandler = socket,
        };

        // The client timeout of 3 minutes sits above the 2-minute operation timeout, so the WS-Man
        // operation normally expires first.
        var http = new HttpClient(negotiator) { Timeout = TimeSpan.FromMinutes(3) };
        return await AbrirAsync(new WsManExecutor(http, endpoint.Uri, OperationTimeout), endpoint, ct);
    }

    private static async Task<IRemoteExecutor> ConTlsAsync(WsManEndpoint endpoint, CancellationToken ct)
    {
        // El certificado se captura al validarse y de ahí viene el enlace de canal del NTLM.
        X509Certificate2? capturado = null;
        string? presentada = null;

        var socket = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            SslOptions =
            {
                // Se VALIDA contra el pin y no por cadena: un WinRM suele tener certificado de
                // dominio o uno autofirmado.
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // The fingerprint is taken before the pin check, so a rejected certificate can
                    // still be reported in the mismatch exception below.
                    presentada = cert is null ? null : WsManCertificatePin.FingerprintOf(cert.GetRawCertData());
                    if (!WsManCertificatePin.MatchesCertificate(endpoint.ServerCertificateSha256, cert))
                        return false;

                    // The copy is kept past the callback and feeds TlsServerEndPointBinding.Build.
                    // It is set only after the pin matches, so a rejected certificate never
                    // reaches the channel binding.
                    capturado = new X509Certificate2(cert!);
                    return true;
                },
            },
        };

        var negotiator = new WsManNegotiateHandler(endpoint.Username, endpoint.Password,
            () => capturado is null ? null : TlsServerEndPointBinding.Build(capturado), sealMessages: false)
        {
            InnerHandler = socket,
        };

        var http = new HttpClient(negotiator) { Timeout = TimeSpan.FromMinutes(3) };
        var executor = new WsManExecutor(http, endpoint.Uri, OperationTimeout);

        try
        {
            return await AbrirAsync(executor, endpoint, ct);
        }
        catch (Exception ex) when (EsRechazoDeCertificado(ex))
        {
            // The executor is disposed here before the exception is replaced. If AbrirAsync has
            // already disposed it, this is a second dispose.
            await executor.DisposeAsync();
            throw new WsManCertificateMismatchException(endpoint.Host, presentada);
        }
    }

    /// <summary>El primer <c>RunAsync</c> confirma que el agente levanta el runspace y monta el transporte.</summary>
    private static async Task<IRemoteExecutor> AbrirAsync(WsManExecutor executor, WsManEndpoint endpoint,
        CancellationToken ct)
    {
        try
        {
            // A trivial command proves the whole chain: NTLM, sealing or TLS, and the remote
            // runspace. A non-zero exit code counts as failure even though the transport worked.
            var primero = await executor.RunAsync("$env:COMPUTERNAME", ct);
            if (primero.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"El WinRM de '{endpoint.Host}' aceptó la sesión pero rechazó el primer comando " +
                    $"(exit {primero.ExitCode}).");
            }

            return executor;
        }
        catch
        {
            await executor.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// El rechazo del certificado en tiempo de handshake TLS, y nada más.
    /// </summary>
    private static bool EsRechazoDeCertificado(Exception ex)
    {
        // The handshake failure can arrive wrapped, for example inside an HttpRequestException, so
        // the whole InnerException chain is searched.
        for (Exception? actual = ex; actual is not null; actual = actual.InnerException)
        {
            if (actual is System.Security.Authentication.AuthenticationException)
                return true;
        }

        return false;
    }
}
