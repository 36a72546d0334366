using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cpanel;

/// <summary>
/// El cliente de cPanel/WHM: bajo WHM, la JSON API de WHM (<c>/json-api/…?api.version=1</c>, puerto 2087);
/// bajo una cuenta, la UAPI de la cuenta (<c>/execute/Modulo/funcion</c>, puerto 2083). Cada llamada va con
/// <c>Authorization: whm|cpanel usuario:token</c> y con el certificado del panel fijado como en los demás
/// clientes (<see cref="ManagementTlsPinning"/>). Las formas de los pedidos y las respuestas son las de
/// <see cref="CpanelRequest"/> y <see cref="CpanelUapi"/>.
/// </summary>
public sealed class CpanelWhmClient : ICpanelWhmClient
{
    /// <summary>Tiempo máximo de cada llamada.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    public async Task<string> GetVersionAsync(CpanelConnection connection, CancellationToken ct)
    {
        // Sin versión en la respuesta queda null: el descubrimiento la publica vacía.
        if (connection.EsCuenta)
            return CpanelUapi.ReadVersion(await UapiAsync(connection, HttpMethod.Get, CpanelUapi.VersionPath, null, "la versión", ct))!;
        return CpanelRequest.ReadVersion(await WhmAsync(connection, HttpMethod.Get, CpanelRequest.PathOf("version"), null, "la versión", ct))!;
    }

    public async Task<IReadOnlyList<CpanelVhost>> ListSslVhostsAsync(CpanelConnection connection, CancellationToken ct)
        => connection.EsCuenta
            ? [.. (await InstalledHostsAsync(connection, ct)).Select(h => h.vhost)]
            : CpanelRequest.ReadVhosts(await WhmAsync(connection, HttpMethod.Get, CpanelRequest.PathOf("fetch_ssl_vhosts"), null, "los vhosts SSL", ct));

    public async Task<IReadOnlyList<CpanelVhost>> TryListSslVhostsAsync(CpanelConnection connection, CancellationToken ct)
    {
        try
        {
            return await ListSslVhostsAsync(connection, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return Array.Empty<CpanelVhost>();
        }
    }

    public async Task<IReadOnlyList<string>> NombresDelVhostAsync(CpanelConnection connection, string domain, CancellationToken ct)
    {
        if (connection.EsCuenta)
            return CpanelUapi.ReadVhostNames(await UapiAsync(connection, HttpMethod.Get, CpanelUapi.VhostDataPathOf(domain), null, "los nombres del vhost", ct));
        // WHM no tiene la consulta de la cuenta: los nombres salen de la lista de vhosts SSL.
        var vhost = (await ListSslVhostsAsync(connection, ct)).FirstOrDefault(v => v.Serves(domain.Trim().TrimEnd('.')));
        return vhost is null ? Array.Empty<string>() : [vhost.ServerName, .. vhost.Domains.Where(d => d != vhost.ServerName)];
    }

    public async Task<CpanelComponents> GetComponentsAsync(CpanelConnection connection, string serverName, CancellationToken ct)
    {
        if (!connection.EsCuenta)
            return CpanelRequest.ReadComponents(await WhmAsync(connection, HttpMethod.Get, CpanelRequest.ComponentsPathOf(serverName), null,
                "los componentes del vhost", ct), serverName)!;
        // La cuenta da el certificado en la lista de hosts, y la llave y la cadena se piden por ese certificado.
        var certificado = (await InstalledHostsAsync(connection, ct))
            .FirstOrDefault(h => string.Equals(h.vhost.ServerName, serverName, StringComparison.OrdinalIgnoreCase)).cert;
        if (string.IsNullOrWhiteSpace(certificado))
            return null!;
        var (key, cab) = CpanelUapi.ReadKeyAndCabundle(await UapiAsync(connection, HttpMethod.Get,
            CpanelUapi.PathOf("SSL", "fetch_key_and_cabundle_for_certificate") + "?certificate=" + Uri.EscapeDataString(certificado),
            null, "la llave del certificado instalado", ct));
        return string.IsNullOrWhiteSpace(key) ? null! : new CpanelComponents(serverName, certificado, key, cab);
    }

    public async Task InstallAsync(CpanelConnection connection, IReadOnlyList<KeyValuePair<string, string>> body, CancellationToken ct)
    {
        if (connection.EsCuenta)
        {
            await UapiAsync(connection, HttpMethod.Post, CpanelUapi.PathOf("SSL", "install_ssl"), body, "la instalación", ct,
                TargetFailureTokens.CpanelCertificateRejected);
            return;
        }
        var data = await WhmAsync(connection, HttpMethod.Post, CpanelRequest.PathOf("installssl"), body, "la instalación", ct,
            TargetFailureTokens.CpanelCertificateRejected);
        if (!CpanelRequest.InstallSucceeded(data))
            throw new TargetOperationFailedException(TargetFailureTokens.CpanelCertificateRejected,
                "WHM no instaló el certificado: " + Mensaje(data));
    }

    public async Task DeleteSslVhostAsync(CpanelConnection connection, string host, CancellationToken ct)
    {
        if (connection.EsCuenta)
            await UapiAsync(connection, HttpMethod.Get, CpanelUapi.DeleteSslPathOf(host), null, "el borrado del vhost SSL", ct);
        else
            await WhmAsync(connection, HttpMethod.Get, CpanelRequest.PathOf("delete_ssl_vhost") + "&host=" + Uri.EscapeDataString(host),
                null, "el borrado del vhost SSL", ct);
    }

    /// <summary>
    /// Los sitios de cPanel los sirve el mismo servidor del panel: la sonda va al host de la API, al puerto del
    /// sitio, con el dominio como SNI. Sin certificado servido, null.
    /// </summary>
    public async Task<string> GetServedThumbprintAsync(CpanelConnection connection, string domain, int port, CancellationToken ct)
    {
        var (host, _) = connection.ApiAuthority();
        return (await ServedCertificateProbe.ObserveAsync(domain, port, host, ServedCertificateProbe.PlazoPredeterminado,
            InicioDeTls.Implicito, ct)).Sha256Thumbprint!;
    }

    public async Task<bool?> AutoSslExcluidoAsync(CpanelConnection connection, string domain, CancellationToken ct)
    {
        // Las exclusiones de AutoSSL son de la cuenta; bajo WHM no se sabe de qué cuenta es el dominio.
        if (!connection.EsCuenta)
            return null;
        string json;
        try { json = await SendAsync(connection, HttpMethod.Get,
            CpanelUapi.PathOf("SSL", "get_autossl_excluded_domains"), null, "las exclusiones de AutoSSL", ct); }
        catch when (!ct.IsCancellationRequested) { return null; }
        var (ok, _, data, leido) = CpanelUapi.ReadEnvelope(json);
        if (!ok || !leido)
            return null;
        var nombre = domain.Trim().TrimEnd('.').ToLowerInvariant();
        return CpanelUapi.ReadExcludedDomains(data).Contains(nombre, StringComparer.Ordinal);
    }

    public async Task<string> GetInstalledThumbprintAsync(CpanelConnection connection, string serverName, CancellationToken ct)
    {
        if (connection.EsCuenta)
            return CpanelRequest.ThumbprintOf((await InstalledHostsAsync(connection, ct))
                .FirstOrDefault(h => string.Equals(h.vhost.ServerName, serverName, StringComparison.OrdinalIgnoreCase)).cert)!;
        return CpanelRequest.ThumbprintOf((await GetComponentsAsync(connection, serverName, ct))?.Certificate)!;
    }

    public Task ExcluirDeAutoSslAsync(CpanelConnection connection, string domain, CancellationToken ct)
        => AutoSslAsync(connection, domain, excluir: true, ct);

    public Task IncluirEnAutoSslAsync(CpanelConnection connection, string domain, CancellationToken ct)
        => AutoSslAsync(connection, domain, excluir: false, ct);

    private async Task AutoSslAsync(CpanelConnection connection, string domain, bool excluir, CancellationToken ct)
    {
        if (!connection.EsCuenta)
            throw new TargetOperationFailedException(TargetFailureTokens.CpanelApiError,
                "Las exclusiones de AutoSSL por dominio son de una cuenta de cPanel; la conexión es de WHM.");
        await UapiAsync(connection, HttpMethod.Get, CpanelUapi.AutoSslPathOf(domain, excluir), null,
            excluir ? "la exclusión de AutoSSL" : "la vuelta a AutoSSL", ct);
    }

    private async Task<IReadOnlyList<(CpanelVhost vhost, string? cert)>> InstalledHostsAsync(CpanelConnection connection, CancellationToken ct)
        => CpanelUapi.ReadInstalledHosts(await UapiAsync(connection, HttpMethod.Get, CpanelUapi.PathOf("SSL", "installed_hosts"), null,
            "los hosts con certificado", ct));

    /// <summary>Una llamada a la JSON API de WHM: el <c>data</c> del sobre, o el fallo con <paramref name="alFallar"/>.</summary>
    private static async Task<JsonElement> WhmAsync(CpanelConnection connection, HttpMethod metodo, string ruta,
        IReadOnlyList<KeyValuePair<string, string>>? formulario, string paso, CancellationToken ct,
        string alFallar = TargetFailureTokens.CpanelApiError)
    {
        var (resultado, motivo, data, leido) = CpanelRequest.ReadEnvelope(await SendAsync(connection, metodo, ruta, formulario, paso, ct));
        if (!leido || !resultado)
            throw new TargetOperationFailedException(alFallar, $"WHM contestó {paso} con un error: {motivo}");
        return data;
    }

    /// <summary>Una llamada a la UAPI de la cuenta: el <c>data</c> del sobre, o el fallo con <paramref name="alFallar"/>.</summary>
    private static async Task<JsonElement> UapiAsync(CpanelConnection connection, HttpMethod metodo, string ruta,
        IReadOnlyList<KeyValuePair<string, string>>? formulario, string paso, CancellationToken ct,
        string alFallar = TargetFailureTokens.CpanelApiError)
    {
        var (ok, mensaje, data, leido) = CpanelUapi.ReadEnvelope(await SendAsync(connection, metodo, ruta, formulario, paso, ct));
        if (!leido || !ok)
            throw new TargetOperationFailedException(alFallar, $"cPanel contestó {paso} con un error: {mensaje}");
        return data;
    }

    /// <summary>
    /// El pedido al panel, con la autorización de la conexión y el certificado fijado. 401/403 es permiso negado;
    /// un certificado del panel que no pasa el fijado, <c>cpanel-untrusted-cert=HUELLA</c>; otro estado sin
    /// éxito, error de la API.
    /// </summary>
    private static async Task<string> SendAsync(CpanelConnection connection, HttpMethod metodo, string ruta,
        IReadOnlyList<KeyValuePair<string, string>>? formulario, string paso, CancellationToken ct)
    {
        var (host, port) = connection.ApiAuthority();
        var autorizacion = new AuthenticationHeaderValue(connection.Esquema, connection.AuthorizationParameter);
        string? rechazada = null;
        var fijado = ManagementTlsPinning.BuildCallback(connection.ManagementCertThumbprint, connection.PinningName);
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            // La validación es la del fijado; la huella de un certificado rechazado se guarda para el token.
            ServerCertificateCustomValidationCallback = (pedido, certificado, cadena, errores) =>
            {
                var valido = fijado(pedido, certificado, cadena, errores);
                if (!valido && certificado is not null)
                    rechazada = Convert.ToHexString(SHA256.HashData(certificado.RawData));
                return valido;
            },
        };
        using var http = new HttpClient(handler) { BaseAddress = new UriBuilder(Uri.UriSchemeHttps, host, port).Uri, Timeout = DefaultTimeout };
        using var pedido = new HttpRequestMessage(metodo, ruta)
        {
            Content = formulario is null ? null : new FormUrlEncodedContent(formulario),
        };
        pedido.Headers.Authorization = autorizacion;
        HttpResponseMessage respuesta;
        try
        {
            respuesta = await http.SendAsync(pedido, ct);
        }
        catch (HttpRequestException e) when (rechazada is not null)
        {
            throw new TargetOperationFailedException(TargetFailureTokens.CpanelCertificadoSinConfianzaCon(rechazada),
                $"El certificado del panel ({rechazada}) no es el fijado para {connection.PinningName}.", e);
        }
        using (respuesta)
        {
            if (respuesta.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new TargetOperationFailedException(TargetFailureTokens.CpanelPermissionDenied,
                    $"El panel rechazó el usuario o el token en {paso} ({(int)respuesta.StatusCode}).");
            if (!respuesta.IsSuccessStatusCode)
                throw new TargetOperationFailedException(TargetFailureTokens.CpanelApiError,
                    $"El panel contestó {(int)respuesta.StatusCode} a {paso}.");
            return await respuesta.Content.ReadAsStringAsync(ct);
        }
    }

    /// <summary>El mensaje de un <c>data</c> de WHM, limpio.</summary>
    private static string Mensaje(JsonElement data)
        => data.ValueKind == JsonValueKind.Object && data.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
            ? CpanelRequest.Clean(m.GetString())
            : "sin mensaje";
}
