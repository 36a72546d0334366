using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Installers.FortiWeb;

/// <summary>
/// Cliente del REST API v2.0 de un FortiWeb: HTTPS al host de gestión, con el certificado de gestión fijado por su
/// huella (<see cref="ManagementTlsPinning"/>, conexión <c>fortiweb:{host}</c>). Cada petición lleva en
/// <c>Authorization</c> el JSON de la credencial en base64 (usuario, contraseña y ADOM/vdom), como pide el API.
/// Solo lee: la versión, las policies de servidor y los miembros de una tabla SNI.
/// </summary>
public sealed class FortiWebClient : IFortiWebClient
{
    public async Task<string?> GetVersionAsync(FortiWebConnection conn, CancellationToken ct)
    {
        var resultados = await LeerAsync(conn, "/api/v2.0/system/status", ct);
        return resultados?["version"]?.GetValue<string>();
    }

    public async Task<IReadOnlyList<FortiWebPolicy>> ListPoliciesAsync(FortiWebConnection conn, CancellationToken ct)
    {
        var policies = new List<FortiWebPolicy>();
        foreach (var item in (await LeerAsync(conn, "/api/v2.0/cmdb/server-policy/policy", ct))?.AsArray() ?? [])
        {
            if (item is not JsonObject p) continue;
            var nombre = Texto(p, "name");
            // Una policy sin nombre o sin el campo del servicio HTTPS no tiene la forma conocida.
            var forma = nombre is not null && p.ContainsKey("https-service");
            policies.Add(new FortiWebPolicy(
                Nombre: nombre ?? "",
                Https: Texto(p, "https-service") is { Length: > 0 },
                Certificado: Texto(p, "certificate"),
                GrupoDeIntermedios: Texto(p, "intermediate-certificate-group"),
                TablaSni: Encendido(p, "sni") ? Texto(p, "sni-certificate") : null,
                SniEstricto: Encendido(p, "sni-strict"),
                // El certificado lo pone Let's Encrypt (certificate-type), no el que se le sube.
                CertificadoDeOtroLado: Encendido(p, "certificate-type"),
                FormaConocida: forma));
        }
        return policies;
    }

    public async Task<IReadOnlyList<FortiWebEntradaSni>> ListSniAsync(FortiWebConnection conn, string tablaSni, CancellationToken ct)
    {
        var entradas = new List<FortiWebEntradaSni>();
        var ruta = "/api/v2.0/cmdb/system/certificate.sni/members?mkey=" + Uri.EscapeDataString(tablaSni);
        foreach (var item in (await LeerAsync(conn, ruta, ct))?.AsArray() ?? [])
        {
            if (item is not JsonObject e || Texto(e, "domain") is not { } dominio) continue;
            entradas.Add(new FortiWebEntradaSni(
                Id: e["id"]?.ToString() ?? "",
                Dominio: dominio,
                // domain-type «regular»: el dominio es una expresión regular, no un nombre.
                EsExpresion: string.Equals(Texto(e, "domain-type"), "regular", StringComparison.OrdinalIgnoreCase),
                Certificado: Texto(e, "local-cert"),
                GrupoDeIntermedios: Texto(e, "inter-group"),
                CertificadoDeOtroLado: Encendido(e, "certificate-type")));
        }
        return entradas;
    }

    private static string? Texto(JsonObject o, string campo)
        => o[campo] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    private static bool Encendido(JsonObject o, string campo)
        => string.Equals(Texto(o, campo), "enable", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El <c>results</c> de una lectura. Sin el API v2.0 (404) es <c>fortiweb-api-v2-not-available</c>; un error del
    /// aparato con <c>errcode</c> es <c>fortiweb-request-rejected=N</c>; cualquier otro estado, el fallo HTTP con su estado.
    /// </summary>
    private static async Task<JsonNode?> LeerAsync(FortiWebConnection conn, string ruta, CancellationToken ct)
    {
        using var http = new HttpClient(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, $"fortiweb:{conn.Host}"))
        {
            BaseAddress = new Uri($"https://{DireccionIp.HostParaUrl(conn.Host)}"),
        };
        var credencial = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["username"] = conn.Username,
            ["password"] = conn.Password,
            ["vdom"] = string.IsNullOrWhiteSpace(conn.Adom) ? "root" : conn.Adom.Trim(),
        });
        http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Convert.ToBase64String(Encoding.UTF8.GetBytes(credencial)));
        using var resp = await http.GetAsync(ruta, ct);
        var texto = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.NotFound && ruta.StartsWith("/api/v2.0/system/", StringComparison.Ordinal))
            throw new TargetOperationFailedException(TargetFailureTokens.ApiV2DeFortiWebNoDisponible,
                $"El FortiWeb '{conn.Host}' no contesta el REST API v2.0 (404 en {ruta}): hace falta un firmware con el API v2.0.")
            { ElEquipoLoRechazo = true };
        JsonNode? cuerpo = null;
        try { cuerpo = JsonNode.Parse(texto); } catch (JsonException) when (!resp.IsSuccessStatusCode) { }
        if (!resp.IsSuccessStatusCode && cuerpo?["results"]?["errcode"] is JsonValue codigo && codigo.TryGetValue<int>(out var n)
            && resp.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            throw new TargetOperationFailedException(TargetFailureTokens.FortiWebRechazoCon(n),
                $"El FortiWeb '{conn.Host}' rechazó {ruta} con el código {n}.") { ElEquipoLoRechazo = true };
        resp.EnsureSuccessStatusCode();
        return cuerpo?["results"];
    }
}
