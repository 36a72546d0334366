using System.Text.Json;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Notifications;

/// <summary>
/// Los hechos de un aviso, guardados ya estructurados. Se serializan a JSON omitiendo los
/// campos null; un objeto sin datos se guarda como null.
/// </summary>
public sealed class NotificationFacts
{
    /// <summary>
    /// Null properties are omitted, so an object with nothing set serializes to exactly {}.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    [JsonPropertyName("domain")]      public string? Domain { get; init; }
    [JsonPropertyName("server")]      public string? Server { get; init; }
    [JsonPropertyName("hostname")]    public string? Hostname { get; init; }
    [JsonPropertyName("ip")]          public string? Ip { get; init; }
    [JsonPropertyName("certType")]    public string? CertType { get; init; }
    [JsonPropertyName("ca")]          public string? Ca { get; init; }
    [JsonPropertyName("scheduledFor")]public string? ScheduledFor { get; init; }
    [JsonPropertyName("failedStep")]  public string? FailedStep { get; init; }
    [JsonPropertyName("failureReason")]public string? FailureReason { get; init; }
    [JsonPropertyName("origin")]      public string? Origin { get; init; }
    [JsonPropertyName("technicalDetail")] public string? TechnicalDetail { get; init; }

    /// <summary>
    /// El número de referencia del aviso.
    /// </summary>
    [JsonPropertyName("reference")]   public string? Reference { get; init; }

    public static string? ToJson(NotificationFacts facts)
    {
        var json = JsonSerializer.Serialize(facts, Opciones);
        // An object whose fields are all null is stored as null instead of {}.
        return json == "{}" ? null : json;
    }

    public static NotificationFacts? FromJson(string? json)
    {
        // Null, empty or whitespace input means no facts.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Default options are used here, and the JsonPropertyName attributes still map the names.
        // The JSON literal null also yields null.
        try { return JsonSerializer.Deserialize<NotificationFacts>(json); }
        catch (JsonException) { return null; }       // un JSON ilegible se lee como null
    }
}
