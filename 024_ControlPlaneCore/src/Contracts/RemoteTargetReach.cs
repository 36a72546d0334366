namespace ControlPlane.Core.Contracts;

/// <summary>
/// Dónde se aloja el endpoint remoto y con qué credenciales se le entra: host, puerto, usuario, la huella
/// fijada de la llave de host, la contraseña o la llave privada, y la elevación que hay que pedir.
/// </summary>
public sealed record RemoteEndpoint(
    string Host,
    int Port,
    string Username,
    string HostKeyFingerprint,
    string? Password = null,
    string? PrivateKeyPem = null,
    string? PrivateKeyPassphrase = null,
    RemotePrivilegeMode Privilege = RemotePrivilegeMode.None);

/// <summary>
/// La huella de la llave de host que el servidor presentó no es la fijada: el canal de deploy
/// se aborta antes de mandar ninguna contraseña ni ningún certificado. Lleva lo que se presentó
/// —que es lo único que sirve para ver si alguien cambió el destino o si el destino se reinstaló—.
/// </summary>
public sealed partial class SshHostKeyMismatchException : Exception
{
    public SshHostKeyMismatchException(string host, string? presentedFingerprint, Exception? inner = null)
        : base($"La llave de host de «{host}» no es la fijada (se presentó {presentedFingerprint ?? "ninguna"}): no se mandó nada.", inner)
    {
        PresentedFingerprint = presentedFingerprint;
    }

    /// <summary>
    /// La huella SHA-256 que se presentó.
    /// </summary>
    public string PresentedFingerprint { get; }
}

/// <summary>
/// La huella fijada contra la que se contrasta la llave de host. Normaliza cómo se puede
/// escribir y no deja pasar ninguna forma en la que la comparación fallaría en silencio.
/// </summary>
public static class SshHostKeyPin
{
    private const string Prefix = "SHA256:";

    /// <summary>
    /// Deja la huella en base64 sin prefijo ni padding. Tira si lo que llegó no es una huella SHA-256
    /// bien formada: una huella MD5 (hex con dos puntos) no se acepta.
    /// </summary>
    public static string Normalize(string fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            throw new ArgumentException(
                "No hay huella de llave de host fijada. Sin pin el canal SSH es interceptable " +
                "por un intermediario en la red interna: no se conecta.", nameof(fingerprint));

        var value = fingerprint.Trim();
        // The prefix is case-insensitive so that "sha256:" pasted by hand normalizes the same as
        // the ssh-keygen output.
        if (value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            value = value[Prefix.Length..];
        // Padding is dropped so the pinned value and the presented value compare the same with or
        // without "=".
        value = value.TrimEnd('=');

        // A colon can only mean hex pairs. Base64 never contains one, so no valid SHA-256 pin is
        // rejected here.
        if (value.Contains(':', StringComparison.Ordinal))
            throw new ArgumentException(
                "La huella parece un fingerprint MD5 de OpenSSH (hexadecimal con dos puntos). MD5 está roto " +
                "y aceptarlo sería degradar la verificación: usá el SHA-256 de `ssh-keygen -lf`.",
                nameof(fingerprint));

        // Padding is restored only for decoding. A 43-character pin gets one "=", which makes the
        // 44 characters that 32 bytes take in base64.
        var raw = value.Length % 4 == 0 ? value : value + new string('=', 4 - value.Length % 4);
        // The 32-byte buffer also makes any input that decodes to more than 32 bytes fail, so both
        // too-short and too-long pins are rejected.
        if (!Convert.TryFromBase64String(raw, new byte[32], out var decoded) || decoded != 32)
            throw new ArgumentException(
                $"La huella fijada no decodifica a {32} bytes de SHA-256. Una huella truncada " +
                $"o mal copiada compararía igual de bien contra cualquier servidor que comparta el prefijo.",
                nameof(fingerprint));

        return value;
    }

    /// <summary>
    /// Si la huella presentada, sin espacios ni padding, es la fijada.
    /// </summary>
    public static bool Matches(string pinned, string presented)
    {
        // A server that presented nothing never matches, even if the pin were empty.
        if (string.IsNullOrEmpty(presented)) return false;
        // Ordinal comparison is needed because base64 is case-sensitive. The pinned side is
        // already normalized, so only the presented side gets trimmed.
        return string.Equals(pinned, presented.Trim().TrimEnd('='), StringComparison.Ordinal);
    }
}

/// <summary>
/// El juicio sobre la llave de host de un solo canal SSH: cuál se fijó y cuál se presentó.
/// Una instancia por conexión y nunca estática.
/// </summary>
public sealed class SshHostKeyVerification
{
    private readonly string pinned;

    public SshHostKeyVerification(string host, string pinnedFingerprint)
    {
        Host = host;
        // Normalizing in the constructor makes a missing or malformed pin throw before any
        // connection is attempted.
        pinned = SshHostKeyPin.Normalize(pinnedFingerprint);
    }

    public string Host { get; }
    public bool Verified { get; private set; }

    /// <summary>
    /// La huella que se presentó. Queda aunque la conexión no haya llegado a terminar: sirve para
    /// diagnosticar sin volver a entrar.
    /// </summary>
    public string? Presented { get; private set; }

    /// <summary>
    /// Lo llama el cliente con la llave del servidor. La devolución decide si el apretón sigue:
    /// falso lo corta.
    /// </summary>
    public bool Accept(string? presentedFingerprint)
    {
        // The presented value is recorded before the comparison, so it survives even when the
        // handshake is cut short.
        Presented = presentedFingerprint;
        Verified = SshHostKeyPin.Matches(pinned, presentedFingerprint);
        return Verified;
    }

    /// <summary>
    /// El cierre de la verificación, que se llama después del apretón, no dentro de él.
    /// </summary>
    public void EnsureVerified()
    {
        // This runs after the handshake so that a client which ignores Accept's return value still
        // cannot go on with an unverified channel.
        if (!Verified) throw new SshHostKeyMismatchException(Host, Presented);
    }
}
