using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Security;
using ControlPlane.Core.Commands;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// Adopta la llave pendiente del Satellite. Tras adoptarla se cierra el episodio de los jobs para
/// volver a conectarse con la llave ya adoptada.
/// </summary>
public sealed class AdoptIdentityKeyHandler
{
    private readonly AgentIdentityStore _identities;
    private readonly Action _endEpisode;
    /// <summary>
    /// Optional; logging is skipped when null.
    /// </summary>
    private readonly ILogger<AdoptIdentityKeyHandler>? _logger;

    public AdoptIdentityKeyHandler(
        AgentIdentityStore identities,
        Action endEpisode,
        ILogger<AdoptIdentityKeyHandler>? logger = null)
    {
        _identities = identities;
        _endEpisode = endEpisode;
        _logger = logger;
    }

    public async Task<AgentCommandResult> HandleAsync(
        AdoptIdentityKeyCommand command,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);

        // A false result covers a key id that is not the pending one, or no pending key at all;
        // both report IDENTITY_KEY_NOT_PENDING and leave the episode open.
        if (!await _identities.AdoptNextAsync(command.KeyId, ct))
        {
            return AgentCommandResult.Fail("IDENTITY_KEY_NOT_PENDING");
        }

        _logger?.LogWarning(
            "El control plane aceptó la llave nueva del Satellite: se cierra el episodio para reconectarse con ella.");
        // Ending the episode comes after a successful adoption, so the reconnect always presents
        // the adopted key; a failed adoption leaves the session running.
        _endEpisode();

        return AgentCommandResult.Ok();
    }
}
