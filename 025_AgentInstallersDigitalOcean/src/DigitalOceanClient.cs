/*
 * Wraps the DigitalOcean HTTP API to upload, delete and probe custom certificates. It also reads
 * the SHA-256 of the certificate a host actually serves over TLS. Each API method builds its own
 * bearer-authenticated HttpClient from the connection's token, sends one request and disposes the
 * client, so calls share no state. The thumbprint probe does not use the API and opens a plain TCP
 * connection to the host instead.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Agent.Installers.DigitalOcean;

/// <summary>DigitalOcean Certificates API: crea/borra el certificado subido (POST /v2/certificates con
/// private_key+leaf_certificate+certificate_chain). El listener (la Load Balancer) se enlaza aparte, como en Azure.</summary>
public sealed class DigitalOceanClient : IDigitalOceanClient
{
    private const string BaseAddress = "https://api.digitalocean.com";

    /// <summary>
    /// Creates a new client for every call, with a 100-second timeout; the calling method owns and
    /// disposes it.
    /// </summary>
    private static HttpClient Http(DigitalOceanConnection conn) => new()
    {
        BaseAddress = new Uri(BaseAddress),
        Timeout = TimeSpan.FromSeconds(100),
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", conn.ApiToken) },
    };

    public async Task<string> CreateCertificateAsync(DigitalOceanConnection conn, string name, string leafPem, string privateKeyPem, string chainPem, CancellationToken ct)
    {
        using var http = Http(conn);
        // The anonymous object's property names are serialized as the JSON field names, so they
        // must match the API's snake_case fields.
        var resp = await http.PostAsJsonAsync("/v2/certificates", new
        {
            name,
            type = "custom",
            private_key = privateKeyPem,
            leaf_certificate = leafPem,
            certificate_chain = chainPem,
        }, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Returns the new certificate's ID from certificate.id in the response body; if either
        // property is absent, GetProperty throws.
        return doc.RootElement.GetProperty("certificate").GetProperty("id").GetString()!;
    }

    public async Task DeleteCertificateAsync(DigitalOceanConnection conn, string id, CancellationToken ct)
    {
        using var http = Http(conn);
        var resp = await http.DeleteAsync("/v2/certificates/" + Uri.EscapeDataString(id), ct);
        // Deleting an ID that no longer exists counts as success, so repeating the delete does not
        // fail.
        if (resp.StatusCode != HttpStatusCode.NotFound) resp.EnsureSuccessStatusCode(); // 404 => ya borrado, EFECTOS=0
    }

    public async Task TestConnectionAsync(DigitalOceanConnection conn, CancellationToken ct)
    {
        using var http = Http(conn);
        (await http.GetAsync("/v2/certificates?per_page=1", ct)).EnsureSuccessStatusCode();
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // The validation callback accepts every certificate, so the handshake completes and the
        // hash can be read whatever the chain.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // Hashes the DER bytes and returns uppercase hex, matching how the installer computes its
        // thumbprint. A failed connect or handshake throws rather than returning null.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }
}
