/*
 * Agent command record carrying HTTP challenge data (token, key authorization, site, webroot) plus
 * a Remove flag.
 */
using ControlPlane.Core.Contracts;
using System.Text.Json.Serialization;

namespace ControlPlane.Core.Commands;

public sealed record PublishHttpChallengeCommand(
    string TargetType,
    string SiteName,
    string WebrootPath,
    string Token,
    string KeyAuthorization,
    bool Remove
) : AgentCommand
{
    /// <summary>
    /// Left out of the serialized JSON whenever Carpeta is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Carpeta { get; init; }
}
