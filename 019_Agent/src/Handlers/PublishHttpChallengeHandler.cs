using Agent.Challenges;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// publishHttpChallenge: writes the key authorization at <c>&lt;WebrootPath&gt;/.well-known/&lt;Carpeta&gt;/&lt;Token&gt;</c>
/// (<c>acme-challenge</c> when the command names no folder), or removes it when <c>Remove</c> is set.
/// </summary>
public sealed class PublishHttpChallengeHandler(IHttpChallengeWriter writer)
{
    /// <summary>The web root is not absolute, or the token or folder is not a single path segment.</summary>
    public const string RutaInvalida = "HTTP_CHALLENGE_PATH_INVALID";

    public Task<AgentCommandResult> HandleAsync(PublishHttpChallengeCommand cmd, CancellationToken ct)
    {
        var carpeta = cmd.Carpeta ?? "acme-challenge";
        try
        {
            if (cmd.Remove) writer.Remove(cmd.WebrootPath, cmd.Token, carpeta);
            else writer.Publish(cmd.WebrootPath, cmd.Token, cmd.KeyAuthorization, carpeta);
            return Task.FromResult(AgentCommandResult.Ok());
        }
        catch (ArgumentException)
        {
            return Task.FromResult(AgentCommandResult.Fail(RutaInvalida));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(AgentCommandResult.Fail(DeployCertificateHandler.TokenDe(ex)));
        }
    }
}
