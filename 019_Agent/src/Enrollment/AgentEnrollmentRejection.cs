using Microsoft.AspNetCore.SignalR;

namespace Agent.Enrollment;

/// <summary>
/// What the control plane said when it turned this server down. The instaladores translate
/// <see cref="Code" /> into a fix instead of letting the user read a raw hub exception.
/// </summary>
/// <remarks>
/// Four causes are known today. <c>ENROLLMENT_TOKEN_INVALID</c> is deliberately a single bucket for
/// every reason the token does not work: expired, revoked, consumed by another server, or simply
/// unknown. The fix is the same in all four cases.
///
/// The other three are about the server rather than the token: a name already taken, an identity
/// already registered under another customer, and a quantity cap. Pasting another token fixes none
/// of them.
/// </remarks>
public sealed record AgentEnrollmentRejection(string Code, int ExitCode, string Message)
{
    private const string TokenInvalid = "ENROLLMENT_TOKEN_INVALID";

    private const string NameInUse = "AGENT_NAME_IN_USE";

    private const string IdentityInUse = "AGENT_IDENTITY_IN_USE";

    /// <summary>
    /// The ":agents" suffix is part of the match, so an entitlement error for any other resource is
    /// not classified here.
    /// </summary>
    private const string EntitlementExceeded = "ENTITLEMENT_EXCEEDED:agents";

    /// <summary>Whether the instaladores should offer "enter another token now" instead of just failing.</summary>
    public bool Retryable => AgentEnrollmentExitCode.IsRetryable(ExitCode);

    /// <summary>
    /// The cause if this hub exception is an enrollment turn-down, otherwise <c>null</c>.
    /// </summary>
    public static AgentEnrollmentRejection? TryDescribe(Exception exception)
    {
        // Only HubException carries the control plane's text; transport failures and every other
        // exception type are not enrollment turn-downs, so the caller handles them itself.
        if (exception is not HubException hubException)
        {
            return null;
        }

        var message = hubException.Message;

        // Matching is an ordinal substring search, so a code is recognised anywhere in the hub
        // message. The checks run in this order and the first match wins; a message carrying
        // several codes is reported as the earliest one here.
        if (Says(message, TokenInvalid))
        {
            return new AgentEnrollmentRejection(
                TokenInvalid,
                AgentEnrollmentExitCode.TokenRejected,
                "Enrolamiento rechazado [ENROLLMENT_TOKEN_INVALID]: el token de instalación no sirve.\n"
                + "Puede estar vencido, revocado, ya canjeado por otro servidor o no existir. El control plane no distingue entre esos casos a propósito, porque todos se arreglan igual.\n"
                + "Qué hacer: emití un token nuevo desde la consola de Orbit y pegalo acá. El token vence poco después de emitirse, así que emitilo justo antes de pegarlo.");
        }

        if (Says(message, NameInUse))
        {
            // The control plane embeds the colliding name after the code; pull it out so the fix can
            // name the exact Satellite instead of sending the person hunting through the fleet list.
            var name = SatelliteNameIn(message);
            // The name clause is used only when SatelliteNameIn returns a non-empty string; a null
            // or empty name falls back to the generic wording.
            var subject = name is { Length: > 0 }
                ? $"este cliente ya tiene un Satellite llamado '{name}'."
                : "este cliente ya tiene un Satellite con ese nombre.";

            return new AgentEnrollmentRejection(
                NameInUse,
                AgentEnrollmentExitCode.NameInUse,
                $"Enrolamiento rechazado [{NameInUse}]: {subject}\n"
                + "El nombre viaja DENTRO del token y es único por cliente: pegar otro token emitido con el mismo nombre va a fallar igual.\n"
                + "Qué hacer: borrá ese Satellite desde la consola de Orbit, o emití un token nuevo con otro nombre, y volvé a correr el instalador.");
        }

        if (Says(message, IdentityInUse))
        {
            return new AgentEnrollmentRejection(
                IdentityInUse,
                AgentEnrollmentExitCode.IdentityInUse,
                "Enrolamiento rechazado [AGENT_IDENTITY_IN_USE]: este servidor ya tiene una identidad de Satellite registrada fuera de este cliente.\n"
                + "La identidad vive en el vault de este servidor, no en el token: pegar otro token no cambia nada.\n"
                + "Qué hacer: borrá el vault del Satellite en este servidor y volvé a correr el instalador para darlo de alta acá como un Satellite nuevo.");
        }

        if (Says(message, EntitlementExceeded))
        {
            return new AgentEnrollmentRejection(
                EntitlementExceeded,
                AgentEnrollmentExitCode.EntitlementExceeded,
                "Enrolamiento rechazado [ENTITLEMENT_EXCEEDED:agents]: se llegó al límite de Satellites de la suscripción.\n"
                + "El límite es del plan contratado, no del token: pegar otro token no cambia nada.\n"
                + "Qué hacer: quitá desde la consola de Orbit un Satellite que ya no se use, o ampliá el plan, y volvé a correr el instalador.");
        }

        // A hub error that names none of the four codes is left to the caller as an unknown
        // failure rather than being forced into a bucket.
        return null;
    }

    private static bool Says(string wire, string code) =>
        wire.Contains(code, StringComparison.Ordinal);

    /// <summary>The name between the single quotes that follow the <c>AGENT_NAME_IN_USE</c> code; <c>null</c> when the wire did not carry one.</summary>
    private static string? SatelliteNameIn(string wire)
    {
        // The quote search starts at the code, so an apostrophe earlier in the message can't be
        // mistaken for the name's opening quote.
        var codeAt = wire.IndexOf(NameInUse, StringComparison.Ordinal);
        if (codeAt < 0)
        {
            return null;
        }

        var open = wire.IndexOf('\'', codeAt);
        if (open < 0)
        {
            return null;
        }

        var close = wire.IndexOf('\'', open + 1);
        // Requires at least one character between the quotes: for "AGENT_NAME_IN_USE 'web-01'"
        // this yields web-01, while '' or a missing closing quote yields null.
        return close > open + 1 ? wire[(open + 1)..close] : null;
    }
}
