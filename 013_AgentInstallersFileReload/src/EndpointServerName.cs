/*
 * Normalizes server names and matches a candidate name, exact or with a leading "*." wildcard,
 * against a wanted name the caller has already normalized.
 */
using System;

namespace Agent.Installers.FileReload;

public static class EndpointServerName
{
    public static string Normalize(string value)
    {
        // Null becomes empty; " Api.Host.COM. " becomes "api.host.com", since every trailing dot
        // is trimmed.
        return value?.Trim().TrimEnd('.').ToLowerInvariant() ?? string.Empty;
    }

    public static bool Matches(string candidate, string normalizedWanted)
    {
        var normalizedCandidate = Normalize(candidate);
        if (normalizedCandidate.Length == 0)
        {
            return false;
        }

        if (string.Equals(normalizedCandidate, normalizedWanted, StringComparison.Ordinal))
        {
            return true;
        }

        if (!normalizedCandidate.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }

        // "*.host.com" yields ".host.com"; the length check stops a bare ".host.com" matching,
        // while "a.host.com" and "a.b.host.com" both match.
        var suffix = normalizedCandidate[1..];
        return normalizedWanted.Length > suffix.Length
            && normalizedWanted.EndsWith(suffix, StringComparison.Ordinal);
    }
}
