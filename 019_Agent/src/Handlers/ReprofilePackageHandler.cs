using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;

namespace Agent.Handlers;

/// <summary>
/// reprofilePackage: baja el paquete y su firma, comprueba su SHA-256 y la firma CMS separada (hecha con el
/// certificado cuyo SHA-256 manda el comando, con un digesto que admite <see cref="AgentPackageSignatureDigestPolicy"/>),
/// lo deja en su slot de staging (<c>&lt;StagingRoot&gt;/&lt;perfil&gt;-&lt;versión&gt;/&lt;ArchiveName&gt;</c>) y se lo pasa a
/// <see cref="ReprofileActivator.Begin"/>. Los datos son la <see cref="ReprofileActivationDecision"/>; un paquete que no
/// pasa la verificación no llega al staging y contesta su código.
/// </summary>
public sealed class ReprofilePackageHandler(IReprofilePackageSource source, ReprofileActivator activator, ReprofileStagingOptions staging)
{
    public const string NombreInvalido = "REPROFILE_ARCHIVE_NAME_INVALID";
    public const string DescargaFallida = "REPROFILE_PACKAGE_DOWNLOAD_FAILED";
    public const string HuellaDistinta = "REPROFILE_PACKAGE_SHA256_MISMATCH";
    public const string CertificadoDistinto = "REPROFILE_SIGNING_CERTIFICATE_MISMATCH";
    public const string FirmaInvalida = "REPROFILE_PACKAGE_SIGNATURE_INVALID";
    public const string DigestoRechazado = "REPROFILE_SIGNATURE_DIGEST_REJECTED";

    public async Task<AgentCommandResult> HandleAsync(ReprofilePackageCommand cmd, CancellationToken ct)
    {
        var paquete = cmd.Package;
        // El nombre del archivo es un solo segmento: el paquete no sale de su slot.
        if (string.IsNullOrEmpty(paquete.ArchiveName) || paquete.ArchiveName is "." or ".." || Path.GetFileName(paquete.ArchiveName) != paquete.ArchiveName)
            return AgentCommandResult.Fail(NombreInvalido);

        ReprofilePackageBytes bajado;
        try { bajado = await source.FetchAsync(paquete, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            return AgentCommandResult.Fail(DescargaFallida);
        }

        if (!MismoHex(Convert.ToHexString(SHA256.HashData(bajado.Archive)), paquete.Sha256))
            return AgentCommandResult.Fail(HuellaDistinta);
        if (Firma(paquete, bajado) is { } rechazo) return AgentCommandResult.Fail(rechazo);

        var slot = Path.Combine(staging.StagingRoot, Limpio(paquete.PluginProfile) + "-" + Limpio(paquete.Version));
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(slot);
        else Directory.CreateDirectory(slot, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var archivo = Path.Combine(slot, paquete.ArchiveName);
        await File.WriteAllBytesAsync(archivo + ".tmp", bajado.Archive, ct);
        File.Move(archivo + ".tmp", archivo, overwrite: true);

        // La hora del comando con desfase llega Local al deserializar y sin él es UTC: el plan la lleva en UTC.
        var plan = cmd.Activation is { NotBeforeUtc: { } hora } a ? a with { NotBeforeUtc = hora.Kind == DateTimeKind.Local ? hora.ToUniversalTime() : DateTime.SpecifyKind(hora, DateTimeKind.Utc) } : cmd.Activation;
        var decision = activator.Begin(plan!, new StagedPackage(archivo, paquete.PluginProfile, paquete.Version),
            paquete.Runtime, DateTime.UtcNow);
        var resultado = decision.Outcome is ReprofileActivationDisposition.Started or ReprofileActivationDisposition.Deferred
            or ReprofileActivationDisposition.Unavailable
            ? AgentCommandResult.Ok()
            : AgentCommandResult.Fail(decision.Outcome);
        return resultado with { Data = JsonSerializer.SerializeToElement(decision) };
    }

    /// <summary>null si la firma es buena; si no, el código del rechazo.</summary>
    private static string? Firma(ReprofilePackageDescriptor paquete, ReprofilePackageBytes bajado)
    {
        X509Certificate2 firmante;
        try { firmante = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(paquete.SigningCertificateBase64)); }
        catch (Exception e) when (e is FormatException or CryptographicException) { return CertificadoDistinto; }
        using (firmante)
        {
            if (!MismoHex(Convert.ToHexString(SHA256.HashData(firmante.RawData)), paquete.SigningCertificateSha256))
                return CertificadoDistinto;

            var cms = new SignedCms(new ContentInfo(bajado.Archive), detached: true);
            try { cms.Decode(bajado.Signature); }
            catch (CryptographicException) { return FirmaInvalida; }
            if (cms.SignerInfos.Count != 1) return FirmaInvalida;
            if (!AgentPackageSignatureDigestPolicy.IsAccepted(cms.SignerInfos[0].DigestAlgorithm.Value ?? ""))
                return DigestoRechazado;

            // Los certificados que trae la firma no cuentan: sólo el que nombra el comando puede haberla hecho.
            foreach (var traido in cms.Certificates) cms.RemoveCertificate(traido);
            try { cms.SignerInfos[0].CheckSignature(new X509Certificate2Collection(firmante), verifySignatureOnly: true); }
            catch (CryptographicException) { return FirmaInvalida; }
            return null;
        }
    }

    /// <summary>Dos huellas hex iguales sin mirar mayúsculas ni separadores.</summary>
    private static bool MismoHex(string calculada, string? esperada)
    {
        var limpia = ManagementTlsPinning.NormalizeThumbprint(esperada);
        return limpia is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(calculada), Encoding.ASCII.GetBytes(limpia));
    }

    /// <summary>El perfil o la versión como nombre de directorio: lo que no es letra, dígito, '.', '_' o '-' pasa a '_'.</summary>
    private static string Limpio(string? valor)
    {
        var limpio = new string((valor ?? "").Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' ? c : '_').ToArray()).Trim('.');
        return limpio.Length == 0 ? "_" : limpio;
    }
}
