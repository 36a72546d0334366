namespace ControlPlane.Core.Domain;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// ¿Cubre lo que pide una orden al certificado que sustituye?
///
/// La sustitución es del mismo activo con más nombres: un certificado
/// nuevo con la misma llave pública que el anterior.
/// </summary>
public static class CambioDeNombresAceptable
{
    /// <summary>
    /// Lo que falta para aceptar el cambio, o <c>null</c> si cabe; en
    /// cualquier caso, la misma palabra para el operador y en el log.
    ///
    /// Pura a propósito: no toca la tienda ni la red, y los casos de
    /// borde se prueban sin un certificado que exhiba esos datos.
    /// </summary>
    public static string? Motivo(string? pemAnterior, string pemCandidato,
        IReadOnlyList<string> nombres)
    {
        // The previous certificate is required: without its key there is no way to tell a
        // replacement from a new asset.
        using var anterior = Leer(pemAnterior);
        if (anterior is null) return "El certificado anterior no se puede leer, y sin él no hay con qué comparar la llave.";

        using var candidato = Leer(pemCandidato);
        if (candidato is null) return "El certificado de la orden no se puede leer como X.509.";

        // Identical bytes mean the order has not been reissued yet; checked before the key so this
        // case gets its own message.
        if (candidato.RawData.AsSpan().SequenceEqual(anterior.RawData))
            return "La orden todavía trae el certificado anterior.";

        // Compares the full SubjectPublicKeyInfo, so algorithm parameters count as well as the key
        // bits.
        if (!candidato.PublicKey.ExportSubjectPublicKeyInfo()
                .AsSpan().SequenceEqual(anterior.PublicKey.ExportSubjectPublicKeyInfo()))
            return "El certificado de la orden lleva otra llave pública que el anterior.";

        var suyos = NombresDelCertificado.De(candidato);
        // Case-insensitive because DNS names are; each requested name is checked, and extra names
        // on the certificate are allowed.
        var faltan = nombres.Where(n => !suyos.Contains(n, StringComparer.OrdinalIgnoreCase)).ToArray();
        return faltan.Length == 0 ? null : $"El certificado de la orden no nombra {string.Join(", ", faltan)}.";
    }

    // Lo que no se lee, vacío o PEM inválido, devuelve null.
    private static X509Certificate2? Leer(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem)) return null;
        // Only CryptographicException is mapped to null; anything else still propagates.
        try { return X509Certificate2.CreateFromPem(pem); }
        catch (CryptographicException) { return null; }
    }
}
