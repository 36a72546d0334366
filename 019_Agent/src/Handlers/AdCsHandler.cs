/*
 * Handles the three internal-CA commands through one path. The connection is read from the vault
 * inside a lease. The lease is released before the host is reached over WS-Man. The generated
 * PowerShell script then runs there, and its output is parsed into a response. Issue turns the
 * response into PEM certificates. Revoke and ping wrap it in data that is returned on both success
 * and failure. Exceptions become failure tokens, except a cancellation the caller requested, which
 * is rethrown.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent.CertificateAuthorities;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// issueAdCs, revokeAdCs y pingAdCs: la CA interna (AD CS) a través de un Windows del dominio. La conexión
/// (<c>adcs-conn:</c>) sale del vault dentro de un préstamo, se llega al host por WS-Man y allí corren
/// <c>certreq</c>/<c>certutil</c> contra <c>CaConfig</c>. Lo que contestan va al log recortado
/// (<see cref="AdCsRespuestaParaElLog"/>) y a los datos del resultado: el <see cref="IssuedCertificate"/>,
/// la <see cref="AdCsAgentRevocation"/> o el <see cref="AdCsAgentPing"/>.
/// </summary>
public sealed class AdCsHandler(SecretLeaseBroker leases, IWsManExecutorFactory wsman, ILogger<AdCsHandler> logger)
{
    /// <summary>
    /// Token returns this for an empty connection, an unusable endpoint, or any JsonException.
    /// </summary>
    public const string SinConexion = "ADCS_CONNECTION_INVALID";

    public async Task<AgentCommandResult> HandleAsync(IssueFromInternalCaCommand cmd, CancellationToken ct)
    {
        try
        {
            var respuesta = await CorrerAsync(cmd.VaultKey, "issue",
                AdCsPowerShell.Emitir(cmd.CaConfig, cmd.Template, cmd.CsrBase64), ct);
            // A non-zero exit code relies on the parsed response carrying a failure code.
            if (respuesta.Codigo != 0)
                return AgentCommandResult.Fail(respuesta.CodigoDeFalla!);
            // Terminó sin certificado: la CA lo dejó pendiente de aprobación, o lo negó diciendo por qué.
            if (respuesta.Hoja is null)
                return AgentCommandResult.Fail(respuesta.HResult is { } hresult
                    ? RespuestaDeAdCs.Clasificar(hresult)
                    : RespuestaDeAdCs.Pendiente);

            // The leaf and the chain entries arrive as base64 DER.
            using var hoja = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(respuesta.Hoja));
            var cadena = new StringBuilder();
            foreach (var der in respuesta.Cadena)
            {
                using var eslabon = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der));
                // Any chain entry byte-equal to the leaf is skipped, so the chain PEM holds only
                // the other certificates, each followed by a newline. An empty chain gives "".
                if (eslabon.RawData.AsSpan().SequenceEqual(hoja.RawData)) continue;
                cadena.Append(eslabon.ExportCertificatePem()).Append('\n');
            }
            // The validity dates are converted to UTC. The fingerprint is the uppercase hex
            // SHA-256 of the leaf's DER.
            var emitido = new IssuedCertificate(hoja.ExportCertificatePem(), cadena.ToString(),
                hoja.NotBefore.ToUniversalTime(), hoja.NotAfter.ToUniversalTime(), hoja.SerialNumber,
                Convert.ToHexString(SHA256.HashData(hoja.RawData)), respuesta.RequestId);
            return AgentCommandResult.Ok() with { Data = JsonSerializer.SerializeToElement(emitido) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // An OperationCanceledException the caller did not request reaches here and is turned
            // into a token through TokenDe.
            return AgentCommandResult.Fail(Token(ex));
        }
    }

    public async Task<AgentCommandResult> HandleAsync(RevokeFromInternalCaCommand cmd, CancellationToken ct)
    {
        try
        {
            var respuesta = await CorrerAsync(cmd.VaultKey, "revoke",
                AdCsPowerShell.Revocar(cmd.CaConfig, cmd.SerialNumber, cmd.Reason), ct);
            // The data is attached whether or not the revocation succeeded, so a failure still
            // carries the trimmed output and the HResult.
            var revocacion = new AdCsAgentRevocation(respuesta.Codigo == 0, respuesta.CodigoDeFalla,
                AdCsRespuestaParaElLog.Recortar(respuesta.Salida), respuesta.HResult);
            return (revocacion.Revoked ? AgentCommandResult.Ok() : AgentCommandResult.Fail(revocacion.FailureCode!))
                with { Data = JsonSerializer.SerializeToElement(revocacion) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentCommandResult.Fail(Token(ex));
        }
    }

    public async Task<AgentCommandResult> HandleAsync(PingInternalCaCommand cmd, CancellationToken ct)
    {
        try
        {
            var respuesta = await CorrerAsync(cmd.VaultKey, "ping", AdCsPowerShell.Sondear(cmd.CaConfig), ct);
            var ping = new AdCsAgentPing(respuesta.Codigo == 0, respuesta.CodigoDeFalla,
                AdCsRespuestaParaElLog.Recortar(respuesta.Salida), respuesta.HResult);
            return (ping.Atiende ? AgentCommandResult.Ok() : AgentCommandResult.Fail(ping.FailureCode!))
                with { Data = JsonSerializer.SerializeToElement(ping) };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            return AgentCommandResult.Fail(Token(ex));
        }
    }

    /// <summary>La conexión del vault, el guion en el host, y lo que contestó (al log, recortado).</summary>
    private async Task<RespuestaDeAdCs> CorrerAsync(string vaultKey, string operacion, string guion, CancellationToken ct)
    {
        // The lease only spans the vault read. The WS-Man connection and the script run happen
        // after the lease is disposed.
        AdCsConnection conexion;
        using (leases.Open("AdCs", vaultKey, operacion))
        {
            conexion = AdCsConnection.FromVaultJson(await leases.Lease.ReadAsync(vaultKey, ct))
                ?? throw new ConexionDeAdCsInvalidaException("La conexión de la CA interna está vacía en el vault.");
        }
        WsManEndpoint endpoint;
        // The exception is rewrapped so that Token maps it to SinConexion instead of a generic
        // token.
        try { endpoint = conexion.ToWsManEndpoint(); }
        catch (InvalidOperationException e) { throw new ConexionDeAdCsInvalidaException(e.Message); }

        // await using disposes the remote session once the script's output has been read,
        // including on failure.
        await using var host = await wsman.ConnectAsync(endpoint, ct);
        var respuesta = AdCsPowerShell.Leer(await host.RunAsync(guion, ct));
        // The log gets the same trimmed text that revoke and ping put in their data.
        logger.LogInformation("AD CS {Operacion} por {Host}: exit {Codigo}; {Respuesta}", operacion, endpoint.Host,
            respuesta.Codigo, AdCsRespuestaParaElLog.Recortar(respuesta.Salida));
        return respuesta;
    }

    /// <summary>
    /// ConexionDeAdCsInvalidaException derives from InvalidOperationException and is matched here
    /// before anything else. All other exceptions use the deploy handler's token rules.
    /// </summary>
    private static string Token(Exception ex) => ex switch
    {
        ConexionDeAdCsInvalidaException or JsonException => SinConexion,
        _ => DeployCertificateHandler.TokenDe(ex),
    };

    private sealed class ConexionDeAdCsInvalidaException(string message) : InvalidOperationException(message);
}
