using System.Text;
using System.Text.Json;

namespace Agent.Installers.Proxmox;

/// <summary>
/// Conexión a un host Proxmox VE por su API REST, tal como el destino la
/// guarda en el vault.
///
/// <para>La entrada son las credenciales de un <b>token de API</b>
/// (<c>PVEAPIToken</c>): <c>ApiTokenId</c> identifica el token y
/// <c>ApiTokenSecret</c> es su secreto. El token respeta los permisos de su
/// usuario; subir un certificado exige <c>Sys.Modify</c> sobre
/// <c>/nodes/{node}</c>.</para>
/// </summary>
public sealed record ProxmoxConnection(
    string Host,
    string ApiTokenId,
    string ApiTokenSecret,
    string? Node = null,
    string? Port = null,
    string? ManagementCertThumbprint = null)
{
    /// <summary>
    /// The vault JSON may use any casing, for example "apiTokenId" or "APITOKENID".
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Nodo del host en el que se escribe. Sin él (nulo o en blanco) se lanza
    /// <see cref="InvalidOperationException"/> antes de tocar la red.
    /// </summary>
    public string NodoResuelto => !string.IsNullOrWhiteSpace(Node) ? Node
        : throw new InvalidOperationException(
            "Se intentó escribir en un nodo de Proxmox sin haberlo resuelto antes. El nodo lo pone el " +
            "operador o lo averigua el producto listando los del host; ninguno de los dos pasó.");

    /// <summary>Puerto de la API: el del destino del vault o el 8006.</summary>
    public int ResolvedPort => int.TryParse(Port, out var p) && p is > 0 and <= 65535 ? p : 8006;

    /// <summary>Copia con el puerto indicado.</summary>
    public ProxmoxConnection EnElPuerto(int port) => this with { Port = port.ToString() };

    /// <summary>El par <c>id=secret</c> que viaja en la cabecera <c>PVEAPIToken</c>.</summary>
    public string CabeceraDeToken => ApiTokenId + "=" + ApiTokenSecret;

    /// <summary>Deserializa la conexión del secreto vault.</summary>
    public static ProxmoxConnection FromVaultJson(string json)
        => JsonSerializer.Deserialize<ProxmoxConnection>(json, Opciones)
           ?? throw new InvalidOperationException("Conexión Proxmox inválida en el vault.");

    /// <summary>
    /// Representación textual sin el secreto del token y sin resolver el nodo.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Replaces the generated record ToString so ApiTokenSecret and CabeceraDeToken never
        // appear in logs.
        builder.Append("Host = ").Append(Host);
        builder.Append(", ApiTokenId = ").Append(ApiTokenId);
        // Uses Node and not NodoResuelto, so printing a connection with no node does not throw.
        builder.Append(", Node = ").Append(Node);
        builder.Append(", Port = ").Append(Port);
        builder.Append(", ManagementCertThumbprint = ").Append(ManagementCertThumbprint);
        // Never throws: an unparsable or out-of-range Port prints as 8006.
        builder.Append(", ResolvedPort = ").Append(ResolvedPort);
        return true;
    }
}
