using System.Security.Cryptography;
using System.Text;

namespace ControlPlane.Core.Security;

/// <summary>
/// El sobre del vault v1. Estos son los bytes que quedan en una base del cliente:
/// su formato es CONTRATO, una versión futura no puede reinterpretarlo.
///
/// Contenido cifrado: UTF-8 del valor en claro (1..8192 bytes). Parámetros fijos: AES-GCM, clave de
/// 32, nonce de 12, tag de 16.
///
/// AAD byte a byte (sin añadidos ASN.1 ni envolventes):
///   secret: [orbit-tenant-secret/v1][\n][tenantId decimal invariante][\n][secretRef UTF-8]
///   dek:    [orbit-tenant-dek/v1][\n][tenantId][\n][version decimal invariante]
/// secretRef se valida antes de cifrar: 1..200 caracteres, sin controles en ningún carácter
/// (Char.IsControl cubre C0 y C1; esos caracteres partirían la unicidad del AAD por línea).
/// </summary>
public static class TenantSecretEnvelope
{
    /// <summary>Bytes de la llave de datos por cliente (AES-256).</summary>
    public const int DataKeyBytes = 32;

    /// <summary>Bytes del nonce GCM.</summary>
    public const int NonceBytes = 12;

    /// <summary>Bytes del tag de autenticación GCM.</summary>
    public const int TagBytes = 16;

    /// <summary>Longitud máxima (chars) de una referencia de secreto.</summary>
    public const int MaxSecretRefLength = 200;

    /// <summary>Tamaño máximo del VALOR en claro del secreto, en bytes UTF-8.</summary>
    public const int MaxSecretValueBytes = 8192;

    /// <summary>
    /// The three prefixes differ, so an envelope sealed under one AAD family never authenticates
    /// under another, even with the same key.
    /// </summary>
    private const string SecretAadVersion = "orbit-tenant-secret/v1";
    private const string DataKeyAadVersion = "orbit-tenant-dek/v1";
    private const string PlatformAadVersion = "orbit-platform-secret/v1";

    /// <summary>
    /// Tamaño del blob de la LLAVE DE DATOS envuelta por la llave maestra:
    /// nonce (12) + tag (16) + 32 bytes cifrados = 60. Formato v1; las v2 o de
    /// otro tamaño se rechazan en la carga.
    /// </summary>
    public const int WrappedDataKeyBytes = NonceBytes + TagBytes + DataKeyBytes;

    /// <summary>
    /// Genera una llave de datos nueva (32 bytes): la del alta de cada cliente en los modos que
    /// ya pueden dar de alta clientes reales, y la de un backfill. Aleatoria por
    /// cliente y por versión.
    /// </summary>
    public static byte[] NewDataKey() => RandomNumberGenerator.GetBytes(DataKeyBytes);

    /// <summary>
    /// AAD UTF-8 del secreto — véase parámetros y forma byte a byte en la clase. Sin salt de
    /// contexto: el AAD queda reproducible bit a bit.
    /// </summary>
    public static byte[] BuildAad(long tenantId, string secretRef)
    {
        // Validation runs before any bytes are built, so a bad tenant or reference fails with an
        // argument error rather than producing an AAD that can never match.
        ValidateTenantId(tenantId);
        ValidateSecretRef(secretRef);
        // Example: tenant 42 and reference "db/password" give the exact UTF-8 of
        // "orbit-tenant-secret/v1\n42\ndb/password"; invariant culture keeps the digits stable on
        // any server locale.
        return Encoding.UTF8.GetBytes(SecretAadVersion + "\n" + tenantId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + secretRef);
    }

    /// <summary>
    /// Cifra el valor de un secreto de cliente con su llave de datos. Valida antes la referencia,
    /// la longitud del valor (1..8192 bytes) y la llave (32). Genera su propio nonce aleatorio.
    /// El valor en claro pasa por un buffer transitorio que se borra al acabar.
    /// </summary>
    public static SealedTenantSecret Seal(ReadOnlySpan<byte> dataKey, long tenantId, string secretRef, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ValidateDataKey(dataKey);
        var aad = BuildAad(tenantId, secretRef);
        var clear = Encoding.UTF8.GetBytes(value);
        // Measured in UTF-8 bytes, not chars: a 3000-char string of 3-byte characters is 9000
        // bytes and is rejected. The empty value is rejected too.
        if (clear.Length is > MaxSecretValueBytes or 0)
        {
            // The cleartext copy is wiped here because the try/finally below has not started yet.
            CryptographicOperations.ZeroMemory(clear);
            throw new ArgumentOutOfRangeException(nameof(value), $"El valor de un secreto de cliente debe medir entre 1 y {MaxSecretValueBytes} bytes UTF-8.");
        }

        // A fresh random nonce on every call; reusing a nonce under the same data key would break
        // GCM confidentiality and authentication.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var tag = new byte[TagBytes];
        var ciphertext = new byte[clear.Length];
        try
        {
            // AesGcm accepts 16-, 24- and 32-byte keys, so the 32-byte check above is what keeps
            // this AES-256.
            using var gcm = new AesGcm(dataKey, TagBytes);
            gcm.Encrypt(nonce, clear, ciphertext, tag, aad);
            return new SealedTenantSecret(nonce, tag, ciphertext);
        }
        finally
        {
            // Runs on success and on failure; the returned envelope holds only ciphertext.
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// Descifra y autentica el sobre de un secreto de cliente contra su referencia y tenant.
    /// La clave (32), el nonce y el tag constan en su tipo: una forma inválida solo puede ser un
    /// sobre manipulado y se rechaza como fallo de cifrado.
    /// </summary>
    public static string Open(ReadOnlySpan<byte> dataKey, long tenantId, string secretRef, SealedTenantSecret envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ValidateDataKey(dataKey);
        // Shape is checked before decryption so a malformed envelope gives the same exception type
        // as a failed tag check.
        if (envelope.Nonce.Length != NonceBytes ||
            envelope.Tag.Length != TagBytes ||
            envelope.Ciphertext.Length is > MaxSecretValueBytes or 0)
        {
            throw new CryptographicException("El sobre del secreto de cliente tiene una forma inválida (nonce, tag o longitud de texto cifrado).");
        }
        // The AAD is rebuilt from the caller's tenant and reference: an envelope copied to another
        // tenant or reference fails authentication.
        var aad = BuildAad(tenantId, secretRef);
        var clear = new byte[envelope.Ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(dataKey, TagBytes);
            // Throws CryptographicException on any mismatch of key, nonce, tag, ciphertext or AAD;
            // nothing is written out as plaintext in that case.
            gcm.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, clear, aad);
            // The returned string is a separate copy; only the byte buffer is wiped.
            return Encoding.UTF8.GetString(clear);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// Envuelve una llave de datos por cliente con la llave maestra: la llave
    /// se almacena envuelta y jamás en claro. Solo la consume la base de plataforma; el AAD liga
    /// tenant y versión para que el wrap no se reinterprete entre ambos.
    /// </summary>
    internal static byte[] WrapDataKey(ReadOnlySpan<byte> kek, long tenantId, int version, ReadOnlySpan<byte> dataKey)
    {
        ValidateDataKey(dataKey);
        // The AAD binds tenant and version, so a wrapped key moved to another tenant or version
        // row does not unwrap.
        var aad = BuildDataKeyAad(tenantId, version);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var tag = new byte[TagBytes];
        var ciphertext = new byte[DataKeyBytes];
        using (var gcm = new AesGcm(kek, TagBytes))
            gcm.Encrypt(nonce, dataKey, ciphertext, tag, aad);
        // Blob layout is nonce | tag | ciphertext, 12 + 16 + 32 = 60 bytes; UnwrapDataKey slices
        // by the same offsets.
        var blob = new byte[WrappedDataKeyBytes];
        nonce.CopyTo(blob.AsSpan(0, NonceBytes));
        tag.CopyTo(blob.AsSpan(NonceBytes, TagBytes));
        ciphertext.CopyTo(blob.AsSpan(NonceBytes + TagBytes));
        return blob;
    }

    /// <summary>
    /// Desenvuelve la llave de datos envuelta. A diferencia de Open (valores
    /// acotados), la longitud la fija el formato v1. Si la autenticación falla, la llave en
    /// claro se borra antes de propagar el error.
    /// </summary>
    internal static byte[] UnwrapDataKey(ReadOnlySpan<byte> kek, long tenantId, int version, ReadOnlySpan<byte> wrapped)
    {
        // Only the exact 60-byte length is accepted; anything else is refused before decryption.
        if (wrapped.Length != WrappedDataKeyBytes)
            throw new CryptographicException(
                $"La llave de datos envuelta mide {wrapped.Length} bytes y el formato v1 exige {WrappedDataKeyBytes}.");
        var aad = BuildDataKeyAad(tenantId, version);
        var clear = new byte[DataKeyBytes];
        try
        {
            using var gcm = new AesGcm(kek, TagBytes);
            // Argument order is nonce, ciphertext, tag: the ciphertext starts at byte 28 while the
            // tag sits at 12..27.
            gcm.Decrypt(wrapped.Slice(0, NonceBytes),
                wrapped.Slice(NonceBytes + TagBytes), wrapped.Slice(NonceBytes, TagBytes),
                clear, aad);
            // On success the caller owns the cleartext key and must wipe it.
            return clear;
        }
        catch
        {
            // Only the failure path wipes; no partial key escapes.
            CryptographicOperations.ZeroMemory(clear);
            throw;
        }
    }

    /// <summary>
    /// Sella bytes de plataforma (p. ej. la llave maestra) con la KEP. El
    /// purpose va a un AAD propio distinto del de los secretos de cliente: un sobre de uno no se
    /// abre como el otro. Forma del sobre: nonce(12) | tag(16) | ciphertext(len(clear)). El
    /// llamador es dueño de borrar `clear`.
    /// </summary>
    internal static byte[] SealPlatform(ReadOnlySpan<byte> kek, string purpose, ReadOnlySpan<byte> clear)
    {
        var aad = BuildPlatformAad(purpose);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var tag = new byte[TagBytes];
        var ciphertext = new byte[clear.Length];
        using (var gcm = new AesGcm(kek, TagBytes))
            gcm.Encrypt(nonce, clear, ciphertext, tag, aad);
        // Same nonce | tag | ciphertext layout as the wrapped data key, but the length follows the
        // input: 32 clear bytes give 60.
        var sobre = new byte[NonceBytes + TagBytes + ciphertext.Length];
        nonce.CopyTo(sobre.AsSpan(0, NonceBytes));
        tag.CopyTo(sobre.AsSpan(NonceBytes, TagBytes));
        ciphertext.CopyTo(sobre.AsSpan(NonceBytes + TagBytes));
        return sobre;
    }

    /// <summary>
    /// Abre los bytes de plataforma sellados con <see cref="SealPlatform"/>. La llave en claro la
    /// usa el llamador en memoria y después la borra. Cualquier alteración del
    /// sobre, de la llave o del purpose hace fallar la autenticación GCM con
    /// CryptographicException.
    /// </summary>
    internal static byte[] OpenPlatform(ReadOnlySpan<byte> kek, string purpose, ReadOnlySpan<byte> sobre)
    {
        // 28 bytes is the minimum; exactly 28 opens to an empty plaintext if the tag
        // authenticates.
        const int minimo = NonceBytes + TagBytes;
        if (sobre.Length < minimo)
            throw new CryptographicException(
                $"El sobre de plataforma mide {sobre.Length} bytes y el formato v1 exige al menos {minimo}.");
        var aad = BuildPlatformAad(purpose);
        var clear = new byte[sobre.Length - NonceBytes - TagBytes];
        try
        {
            using var gcm = new AesGcm(kek, TagBytes);
            gcm.Decrypt(sobre.Slice(0, NonceBytes), sobre.Slice(NonceBytes + TagBytes),
                        sobre.Slice(NonceBytes, TagBytes), clear, aad);
            return clear;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(clear);
            throw;
        }
    }

    private static byte[] BuildPlatformAad(string purpose)
    {
        // A null, empty or whitespace purpose is rejected, so every platform envelope carries a
        // named purpose in its AAD.
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        // Aislado por prefijo: un sobre de plataforma no se abre como el de un secreto de cliente.
        return Encoding.UTF8.GetBytes(PlatformAadVersion + "\n" + purpose);
    }

    private static byte[] BuildDataKeyAad(long tenantId, int version)
    {
        ValidateTenantId(tenantId);
        // Version 0 or negative is refused; the first version is 1.
        if (version < 1) throw new ArgumentOutOfRangeException(nameof(version), "La versión de la llave de datos arranca en 1.");
        return Encoding.UTF8.GetBytes(DataKeyAadVersion + "\n" + tenantId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + version.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public static void ValidateSecretRef(string? secretRef)
    {
        if (string.IsNullOrWhiteSpace(secretRef)) throw new ArgumentException("La referencia del secreto no puede ser vacía.", nameof(secretRef));
        if (secretRef.Length > MaxSecretRefLength) throw new ArgumentException($"La referencia del secreto supera los {MaxSecretRefLength} caracteres.", nameof(secretRef));
        // Char.IsControl cubre C0 (0x00–0x1F) y C1 (0x7F–0x9F): un \n o \r dentro de la referencia
        // permitiría varias referencias con el mismo AAD.
        foreach (var ch in secretRef)
        {
            // A newline inside the reference would let "a\nb" collide with line splits of another
            // tenant/ref pairing in the newline-separated AAD.
            if (char.IsControl(ch)) throw new ArgumentException("La referencia del secreto no admite caracteres de control: romperían la unicidad del AAD.", nameof(secretRef));
        }
    }

    private static void ValidateTenantId(long tenantId)
    {
        // Zero and negative ids are rejected, so 0 is never a valid owner.
        if (tenantId <= 0) throw new ArgumentOutOfRangeException(nameof(tenantId), "El tenant dueño del secreto es obligatorio.");
    }

    // CryptographicException (no ArgumentException): una llave de longitud imposible se detecta
    // al abrir el sobre y debe caer en las categorías de error de cifrado del vault,
    // no en la de argumento inválido. La comprobación del Seal es explícita: el ctor de
    // AesGcm admite otros tamaños (también 16).
    private static void ValidateDataKey(ReadOnlySpan<byte> dataKey)
    {
        if (dataKey.Length != DataKeyBytes) throw new CryptographicException($"La llave de datos del tenant debe medir {DataKeyBytes} bytes (AES-256).");
    }
}
