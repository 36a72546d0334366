using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Agent.Installers.VMware;

/// <summary>
/// Lo que hay que saber de la respuesta de <c>/api/vcenter/certificate-management/vcenter/tls</c>.
/// </summary>
public static class VCenterRespuesta
{
    /// <summary>
    /// SHA-256 del certificado que trae la respuesta, en mayúsculas y sin separadores, o
    /// <c>null</c> si la respuesta está vacía, no trae certificado o no se puede leer.
    /// </summary>
    public static string? HuellaDelCertificado(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Parse and decode failures all map to null, giving the caller a single "could not tell"
        // answer.
        try
        {
            using var doc = JsonDocument.Parse(json);

            var raiz = doc.RootElement;
            // Both a bare object and one wrapped in "value" yield the same result.
            if (raiz.TryGetProperty("value", out var sobre))
            {
                raiz = sobre;
            }

            // An absent or empty cert yields null.
            if (!raiz.TryGetProperty("cert", out var certificado) ||
                certificado.GetString() is not { Length: > 0 } pem)
            {
                return null;
            }

            using var x509 = X509Certificate2.CreateFromPem(pem);
            // The hash is taken over the DER bytes, not the PEM text, so PEM line wrapping doesn't
            // change it. Its 32 bytes become 64 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(x509.RawData));
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
