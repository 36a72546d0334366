/*
 * Serializes a value to UTF-8 JSON bytes before sending, so the request body has a known length.
 * The Post, Put and Patch extensions all build their body through De.
 */
namespace ControlPlane.Core.Http;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Cuerpos JSON ya serializados, con su longitud conocida de antemano.
/// </summary>
public static class CuerpoJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, used whenever a caller
    /// passes no options.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The charset is set to utf-8 explicitly, matching the bytes written.
    /// </summary>
    public static ByteArrayContent De<T>(T valor, JsonSerializerOptions? opciones = null)
        => new(JsonSerializer.SerializeToUtf8Bytes(valor, opciones ?? Web))
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } }
        };

    /// <summary>
    /// Each call serializes the value again into a fresh content object.
    /// </summary>
    public static Task<HttpResponseMessage> PostConLongitudAsync<T>(this HttpClient http, string ruta, T valor,
        CancellationToken ct = default)
        => http.PostAsync(ruta, De(valor), ct);

    public static Task<HttpResponseMessage> PutConLongitudAsync<T>(this HttpClient http, string ruta, T valor,
        CancellationToken ct = default)
        => http.PutAsync(ruta, De(valor), ct);

    public static Task<HttpResponseMessage> PatchConLongitudAsync<T>(this HttpClient http, string ruta, T valor,
        CancellationToken ct = default)
        => http.PatchAsync(ruta, De(valor), ct);
}
