using System.Globalization;
using System.Text;

namespace ControlPlane.Core.Commands;

/// <summary>
/// El paquete al que se re-perfila el agente: para qué runtime, qué versión y perfil de plugins, de
/// dónde se baja, su SHA-256 y con qué se verifica su firma.
/// </summary>
public sealed record ReprofilePackageDescriptor(
    string Runtime,
    string Version,
    string PluginProfile,
    string DownloadUrl,
    string Sha256,
    string ArchiveName,
    string SignatureUrl,
    string SigningKeyId,
    string SigningCertificateBase64,
    string SigningCertificateSha256);

/// <summary>
/// Cómo se activa el paquete ya verificado: el guion que lo instala y, si la hay, la hora (UTC) antes
/// de la cual no se activa (la ventana de mantenimiento).
/// </summary>
public sealed record ReprofileActivationPlan(string Script, DateTime? NotBeforeUtc = null);

/// <summary>
/// El nombre de la unidad de systemd que corre una activación: el perfil, la versión y la hora, para que
/// dos activaciones nunca choquen en el mismo nombre.
/// </summary>
public static class ReprofileActivationUnit
{
    private const string Prefijo = "clm-agent-reprofile-";

    /// <summary>
    /// Lo que systemd no admite en un nombre de unidad se cambia por <c>_</c>; el resultado cabe en los
    /// 255 caracteres que acepta (con el sufijo <c>.service</c>).
    /// </summary>
    public static string Name(string pluginProfile, string version, DateTime utc)
    {
        var nombre = Prefijo + Limpio(pluginProfile) + "-" + Limpio(version) + "-"
            + utc.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        return nombre.Length <= 240 ? nombre : nombre[..240];
    }

    private static string Limpio(string? valor)
    {
        var sb = new StringBuilder();
        foreach (var c in valor ?? string.Empty)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' ? c : '_');
        return sb.Length == 0 ? "_" : sb.ToString();
    }
}
