/*
 * Wraps and unwraps WinRM bodies in the multipart/encrypted envelope used for session-encrypted
 * SPNEGO traffic. Build lays out an ASCII header declaring the plaintext length, then a 4-byte
 * signature length, the sealed blob and a closing boundary. Parse reverses this, returning the
 * bytes after the length field up to the closing boundary, plus the length declared in the header.
 * LooksEncrypted tells callers whether a response needs Parse.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;

namespace Agent.Remote.WsMan;

public static class WsManEncryptedMessage
{
    public const string Protocol = "application/HTTP-SPNEGO-session-encrypted";
    private const string Boundary = "Encrypted Boundary";
    private const string DataMarker = "Content-Type: application/octet-stream\r\n";
    private const int NtlmSignatureLength = 16;

    public static ByteArrayContent Build(ReadOnlySpan<byte> sealedBlob, int plaintextLength)
    {
        byte[] header = Encoding.ASCII.GetBytes(
            $"--{Boundary}\r\n"
            + $"\tContent-Type: {Protocol}\r\n"
            + $"\tOriginalContent: type=application/soap+xml;charset=UTF-8;Length={plaintextLength.ToString(CultureInfo.InvariantCulture)}\r\n"
            + $"--{Boundary}\r\n"
            + $"\t{DataMarker}");
        byte[] trailer = Encoding.ASCII.GetBytes($"--{Boundary}--\r\n");

        // Size is header + 4 + blob + trailer, and the trailer is 24 bytes. For example, a
        // 100-byte blob gives header.Length + 128.
        var body = new byte[header.Length + 4 + sealedBlob.Length + trailer.Length];
        header.CopyTo(body, 0);
        // The signature length 16 is written as a 4-byte integer in the machine's byte order.
        BitConverter.TryWriteBytes(body.AsSpan(header.Length), NtlmSignatureLength);
        sealedBlob.CopyTo(body.AsSpan(header.Length + 4));
        trailer.CopyTo(body, header.Length + 4 + sealedBlob.Length);

        return new ByteArrayContent(body)
        {
            Headers =
            {
                ContentType = MediaTypeHeaderValue.Parse(
                    $"multipart/encrypted;protocol=\"{Protocol}\";boundary=\"{Boundary}\""),
            },
        };
    }

    public static bool LooksEncrypted(MediaTypeHeaderValue? contentType)
        => contentType?.MediaType != null
           && contentType.MediaType.Equals("multipart/encrypted", StringComparison.OrdinalIgnoreCase);

    public static ReadOnlyMemory<byte> Parse(byte[] body, MediaTypeHeaderValue? contentType, out int declaredPlaintextLength)
    {
        byte[] marker = Encoding.ASCII.GetBytes(DataMarker);
        // The first octet-stream line marks where the sealed data begins; a body without it is
        // rejected.
        int markerAt = IndexOf(body, marker, fromEnd: false);
        if (markerAt < 0)
            throw new InvalidOperationException(
                "El sobre sellado que devolvió el WinRM no trae el bloque `application/octet-stream`. "
                + "No se lee a medias: lo que siga sería basura interpretada como mensaje.");

        // Tras el marcador van los 4 bytes del largo de la firma.
        int start = markerAt + marker.Length + 4;
        string boundary = FronteraDe(contentType);
        // Searched from the end, so an earlier match is not taken. If no match lies after start,
        // the slice runs to the end of the body.
        int closing = IndexOf(body, Encoding.ASCII.GetBytes("--" + boundary + "--"), fromEnd: true);
        int end = closing > start ? closing : body.Length;
        declaredPlaintextLength = LargoDeclarado(body, markerAt);
        return body.AsMemory(start, end - start);
    }

    /// <summary>
    /// Uses the Content-Type boundary parameter without its quotes, and falls back to the built-in
    /// boundary when the header or parameter is absent.
    /// </summary>
    private static string FronteraDe(MediaTypeHeaderValue? contentType)
        => contentType?.Parameters
               .FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))
               ?.Value?.Trim('"')
           ?? Boundary;

    /// <summary>
    /// Scans only the text before the marker. Length=512 gives 512, while a missing label, no
    /// digits, or a number too large for int gives -1.
    /// </summary>
    private static int LargoDeclarado(byte[] body, int hasta)
    {
        string header = Encoding.ASCII.GetString(body, 0, hasta);
        int original = header.IndexOf("OriginalContent:", StringComparison.Ordinal);
        if (original < 0)
            return -1;
        int length = header.IndexOf("Length=", original, StringComparison.Ordinal);
        if (length < 0)
            return -1;
        var digits = header[(length + "Length=".Length)..].TakeWhile(char.IsAsciiDigit).ToArray();
        return int.TryParse(new string(digits), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : -1;
    }

    /// <summary>
    /// Byte-by-byte search returning the first match, or the last when fromEnd is true. An empty
    /// needle, or one longer than the haystack, gives -1.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, bool fromEnd)
    {
        if (needle.Length == 0 || haystack.Length < needle.Length)
            return -1;
        if (fromEnd)
        {
            for (int i = haystack.Length - needle.Length; i >= 0; i--)
                if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
                    return i;
            return -1;
        }
        for (int i = 0; i + needle.Length <= haystack.Length; i++)
            if (haystack.AsSpan(i, needle.Length).SequenceEqual(needle))
                return i;
        return -1;
    }
}
