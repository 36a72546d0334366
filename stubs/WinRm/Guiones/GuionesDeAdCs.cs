// Part of the stubs/WinRm stand-in (a Windows host over WinRM): the agent's AD CS scripts (AdCsPowerShell): certreq
// -submit of a PKCS#10 with a template, certutil -revoke of a serial, certutil -ping, against the host's CA. A config
// string that does not name this host's CA, or a CA whose CertSvc is stopped, gets the RPC error certreq and certutil
// print (0x800706ba), with that HRESULT as the exit code; their output travels back as the script's markers.
using System.Text.RegularExpressions;

namespace WinRm;

internal sealed class GuionesDeAdCs : IFamiliaDeGuiones
{
    private const int RpcNoDisponible = unchecked((int)0x800706BA);
    private const int NoEncontrado = unchecked((int)0x80092004);
    private const int PlantillaNoAdmitida = unchecked((int)0x80094800);

    public Salida? Correr(string guion, HostDeWindows host)
    {
        if (!guion.Contains("ORBIT-ADCS-CODIGO=")) return null;
        var config = Texto.Variable(guion, "config") ?? "";
        if (guion.Contains("certreq.exe -q -submit"))
            return Emitir(host, config, Texto.Variable(guion, "plantilla")!, Texto.Variable(guion, "csr64")!);
        if (Regex.Match(guion, @"-revoke \$serie (-?\d+)") is { Success: true } revocar)
            return Revocar(host, config, Texto.Variable(guion, "serie")!, int.Parse(revocar.Groups[1].Value));
        if (guion.Contains("certutil.exe -config $config -ping"))
        {
            if (Ca(host, config) is null)
                return Herramienta(RpcNoDisponible, $"Connecting to {config} ...\r\nServer could not be reached: The RPC server is unavailable. 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE) -- (0ms)\r\n\r\n"
                    + "CertUtil: -ping command FAILED: 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE)\r\nCertUtil: The RPC server is unavailable.\r\n");
            return Herramienta(0, $"Connecting to {config} ...\r\nServer \"{host.Estado.AdCs!.Nombre}\" ICertRequest2 interface is alive (0ms)\r\nCertUtil: -ping command completed successfully.\r\n");
        }
        return null;
    }

    /// <summary>The CA the config string names ("&lt;computer&gt;[.domain]\&lt;CA name&gt;") while its service runs; null otherwise.</summary>
    private static EstadoDeAdCs? Ca(HostDeWindows host, string config)
    {
        var partes = config.Split('\\', 2);
        if (host.Estado.AdCs is not { } ca || partes.Length != 2 || host.Servicio(EstadoDeAdCs.Servicio)?.Status != "Running") return null;
        var maquina = partes[0].Split('.')[0];
        return string.Equals(maquina, host.Estado.ComputerName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(partes[1], ca.Nombre, StringComparison.OrdinalIgnoreCase) ? ca : null;
    }

    private static Salida Emitir(HostDeWindows host, string config, string atributo, string csr64)
    {
        if (Ca(host, config) is not { } ca)
            return Herramienta(RpcNoDisponible, "Certificate Request Processor: The RPC server is unavailable. 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE)\r\n");
        var plantilla = atributo.StartsWith("CertificateTemplate:", StringComparison.Ordinal) ? atributo["CertificateTemplate:".Length..] : atributo;
        if (!ca.Plantillas.Contains(plantilla, StringComparer.OrdinalIgnoreCase))
        {
            var negado = ca.SiguientePedido++;
            return Herramienta(PlantillaNoAdmitida, $"RequestId: {negado}\r\nRequestId: \"{negado}\"\r\nCertificate not issued (Denied) Denied by Policy Module  0x80094800, "
                + $"The request was for a certificate template that is not supported by the Active Directory Certificate Services policy: {plantilla}.\r\n");
        }
        var pedido = ca.Emitir(Convert.FromBase64String(csr64), plantilla);
        using var raiz = ca.Certificado();
        return Herramienta(0, $"RequestId: {pedido.RequestId}\r\nRequestId: \"{pedido.RequestId}\"\r\nCertificate retrieved(Issued) Issued\r\n",
            "ORBIT-ADCS-HOJA=" + pedido.Certificado + "\r\n" +
            "ORBIT-ADCS-CADENA=" + pedido.Certificado + "\r\n" +
            "ORBIT-ADCS-CADENA=" + Convert.ToBase64String(raiz.RawData) + "\r\n");
    }

    private static Salida Revocar(HostDeWindows host, string config, string serie, int motivo)
    {
        if (Ca(host, config) is not { } ca)
            return Herramienta(RpcNoDisponible, "CertUtil: -revoke command FAILED: 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE)\r\nCertUtil: The RPC server is unavailable.\r\n");
        var pedido = ca.Pedidos.FirstOrDefault(p => string.Equals(p.Serie, serie.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        if (pedido is null)
            return Herramienta(NoEncontrado, "CertUtil: -revoke command FAILED: 0x80092004 (-2146885628 CRYPT_E_NOT_FOUND)\r\nCertUtil: Cannot find object or property.\r\n");
        pedido.Revocado = motivo;
        return Herramienta(0, $"Revoking \"{pedido.Serie}\" -- Reason: {motivo}\r\nCertUtil: -revoke command completed successfully.\r\n");
    }

    /// <summary>What the script prints around certreq/certutil: its exit code, its output in base64, then what follows.</summary>
    private static Salida Herramienta(int codigo, string salida, string resto = "")
        => new(0, $"ORBIT-ADCS-CODIGO={codigo}\r\nORBIT-ADCS-SALIDA={Texto.A64(salida)}\r\n{resto}");
}
