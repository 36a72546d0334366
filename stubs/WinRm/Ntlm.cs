// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the server side of the NTLM handshake (MS-NLMP) that
// the agent's WsManNegotiateHandler runs inside "Negotiate" HTTP authentication. It issues its own challenge,
// accepts only NTLMv2 answers for the one user it was started with (NTProofStr computed from its password), and,
// over HTTPS, only with the channel binding of its own certificate (tls-server-end-point), as a WinRM listener with
// CbtHardeningLevel Strict does.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace WinRm;

public sealed class NtlmServidor(string usuario, string password, string equipo, byte[]? bindingDelCanal)
{
    private const uint NegotiateUnicode = 0x1, TargetName = 0x4, NegotiateSign = 0x10, NegotiateSeal = 0x20,
        NegotiateNtlm = 0x200, AlwaysSign = 0x8000, TargetTypeServer = 0x20000, ExtendedSessionSecurity = 0x80000,
        TargetInfo = 0x800000, Version = 0x2000000, Negotiate128 = 0x20000000, KeyExchange = 0x40000000;

    /// <summary>The CHALLENGE_MESSAGE for a NEGOTIATE_MESSAGE, and the 8-byte server challenge to remember.</summary>
    public (byte[] Mensaje, byte[] Desafio)? Desafiar(byte[] negociacion)
    {
        if (!EsNtlm(negociacion, 1) || negociacion.Length < 16) return null;
        var pedidas = BinaryPrimitives.ReadUInt32LittleEndian(negociacion.AsSpan(12));
        var flags = NegotiateUnicode | TargetName | NegotiateSign | NegotiateNtlm | AlwaysSign | TargetTypeServer
            | ExtendedSessionSecurity | TargetInfo | Version | Negotiate128 | KeyExchange | (pedidas & NegotiateSeal);

        var nombre = Encoding.Unicode.GetBytes(equipo.ToUpperInvariant());
        var info = new List<byte>();
        void Par(ushort id, byte[] valor)
        {
            Span<byte> cabeza = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(cabeza, id);
            BinaryPrimitives.WriteUInt16LittleEndian(cabeza[2..], (ushort)valor.Length);
            info.AddRange(cabeza.ToArray());
            info.AddRange(valor);
        }
        Par(2, nombre);                  // MsvAvNbDomainName: a workgroup host names itself
        Par(1, nombre);                  // MsvAvNbComputerName
        Par(4, Encoding.Unicode.GetBytes(equipo.ToLowerInvariant()));
        Par(3, Encoding.Unicode.GetBytes(equipo.ToLowerInvariant()));
        var ahora = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(ahora, DateTime.UtcNow.ToFileTimeUtc());
        Par(7, ahora);                   // MsvAvTimestamp
        Par(0, []);

        var desafio = RandomNumberGenerator.GetBytes(8);
        var mensaje = new byte[56 + nombre.Length + info.Count];
        "NTLMSSP\0"u8.CopyTo(mensaje);
        BinaryPrimitives.WriteUInt32LittleEndian(mensaje.AsSpan(8), 2);
        Campo(mensaje, 12, nombre.Length, 56);
        BinaryPrimitives.WriteUInt32LittleEndian(mensaje.AsSpan(20), flags);
        desafio.CopyTo(mensaje, 24);
        Campo(mensaje, 40, info.Count, 56 + nombre.Length);
        new byte[] { 10, 0, 0x61, 0x4a, 0, 0, 0, 15 }.CopyTo(mensaje, 48);   // Windows 10.0.19041, NTLM revision 15
        nombre.CopyTo(mensaje, 56);
        info.CopyTo(mensaje, 56 + nombre.Length);
        return (mensaje, desafio);
    }

    /// <summary>
    /// Checks an AUTHENTICATE_MESSAGE against the challenge this server issued: null when it is the started user with
    /// the right password (and channel binding), or why it is refused.
    /// </summary>
    public string? Verificar(byte[] autenticacion, byte[] desafio)
    {
        if (!EsNtlm(autenticacion, 3) || autenticacion.Length < 64) return "no es un AUTHENTICATE_MESSAGE";
        var nt = Leer(autenticacion, 20);
        var dominio = Encoding.Unicode.GetString(Leer(autenticacion, 28));
        var nombre = Encoding.Unicode.GetString(Leer(autenticacion, 36));

        var (dominioEsperado, usuarioEsperado) = usuario.Contains('\\')
            ? (usuario[..usuario.IndexOf('\\')], usuario[(usuario.IndexOf('\\') + 1)..])
            : ((string?)null, usuario);
        if (!string.Equals(nombre, usuarioEsperado, StringComparison.OrdinalIgnoreCase)
            || (dominioEsperado is not null && !string.Equals(dominio, dominioEsperado, StringComparison.OrdinalIgnoreCase)))
            return $"usuario desconocido: {dominio}\\{nombre}";
        if (nt.Length < 16 + 28) return "sin respuesta NTLMv2";

        // NTOWFv2 = HMAC_MD5(MD4(UNICODE(password)), UNICODE(UPPER(user) + domain)); NTProofStr over challenge + blob.
        var ntowf = HMACMD5.HashData(Md4.Hash(Encoding.Unicode.GetBytes(password)),
            Encoding.Unicode.GetBytes(nombre.ToUpperInvariant() + dominio));
        var blob = nt.AsSpan(16);
        var prueba = HMACMD5.HashData(ntowf, (byte[])[.. desafio, .. blob]);
        if (!CryptographicOperations.FixedTimeEquals(prueba, nt.AsSpan(0, 16))) return "contraseña incorrecta";

        if (bindingDelCanal is not null)
        {
            var enviado = ParDe(blob[28..], 10);
            var esperado = MD5.HashData([.. new byte[16], .. BitConverter.GetBytes(bindingDelCanal.Length), .. bindingDelCanal]);
            if (enviado is null || !enviado.AsSpan().SequenceEqual(esperado)) return "el channel binding no corresponde al certificado del listener";
        }
        return null;
    }

    /// <summary>The application data of tls-server-end-point for <paramref name="certificadoDer"/> (SHA-256 signatures).</summary>
    public static byte[] TlsServerEndPoint(byte[] certificadoDer)
        => [.. "tls-server-end-point:"u8.ToArray(), .. SHA256.HashData(certificadoDer)];

    private static byte[]? ParDe(ReadOnlySpan<byte> info, ushort buscado)
    {
        while (info.Length >= 4)
        {
            var id = BinaryPrimitives.ReadUInt16LittleEndian(info);
            var largo = BinaryPrimitives.ReadUInt16LittleEndian(info[2..]);
            if (id == 0 || info.Length < 4 + largo) return null;
            if (id == buscado) return info.Slice(4, largo).ToArray();
            info = info[(4 + largo)..];
        }
        return null;
    }

    private static bool EsNtlm(byte[] m, uint tipo)
        => m.Length >= 12 && m.AsSpan(0, 8).SequenceEqual("NTLMSSP\0"u8) && BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(8)) == tipo;

    private static byte[] Leer(byte[] m, int campo)
    {
        var largo = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(campo));
        var desde = BinaryPrimitives.ReadInt32LittleEndian(m.AsSpan(campo + 4));
        return desde < 0 || desde + largo > m.Length ? [] : m.AsSpan(desde, largo).ToArray();
    }

    private static void Campo(byte[] m, int campo, int largo, int desde)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(campo), (ushort)largo);
        BinaryPrimitives.WriteUInt16LittleEndian(m.AsSpan(campo + 2), (ushort)largo);
        BinaryPrimitives.WriteInt32LittleEndian(m.AsSpan(campo + 4), desde);
    }
}
