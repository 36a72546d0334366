using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Los certificados intermedios de la cadena TLS se llevan al almacén <b>CA de Windows</b>: el
/// servidor puede entregar una cadena a la que le faltan intermedios que Windows no tiene. Llevarlos,
/// en vez de fijar una raíz, sigue funcionando aunque el emisor los rote.
/// </summary>
public static class IntermediosDeWindows
{
    /// <summary>
    /// Instala los intermedios en el almacén CA de la máquina (<c>LocalMachine</c>) y devuelve cuántos
    /// añadió. Idempotente por huella: si ya están, no escribe. Necesita elevación.
    /// </summary>
    public static int ImportarEnLaMaquina(IReadOnlyList<byte[]> intermedios)
    {
        if (intermedios.Count == 0) return 0;

        // LocalMachine requires elevation; Open throws otherwise, before anything is written.
        using var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);

        int agregados = 0;
        foreach (var der in intermedios)
        {
            // Each certificate is disposed after use; the store keeps its own copy when Add runs.
            using var cert = new X509Certificate2(der);
            // validOnly: false lets an expired or untrusted intermediate already in the store
            // still count as present, so it is not added twice.
            if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, validOnly: false).Count > 0)
                continue;
            store.Add(cert);
            agregados++;
        }
        return agregados;
    }

    /// <summary>
    /// El mismo paso que <see cref="ImportarEnLaMaquina"/>, como script de PowerShell: abre el almacén
    /// <c>CA</c> de <c>LocalMachine</c>, añade los intermedios que falten por huella y lo cierra.<br/>
    /// Los certificados viajan dentro del propio script, codificados en base64.
    /// </summary>
    public static string ScriptDePowerShell(IReadOnlyList<byte[]> intermedios)
    {
        // Base64 output contains only letters, digits, '+', '/' and '=', so single quotes around
        // it cannot be broken out of in PowerShell. With an empty list the array is empty and the
        // script prints 0.
        var cargar = string.Join(",", intermedios.Select(der => "'" + Convert.ToBase64String(der) + "'"));
        // Devuelve cuántos se añadieron, que es como los cuenta el resto del programa.
        return $$"""
            $ErrorActionPreference = 'Stop'
            $store = New-Object Security.Cryptography.X509Certificates.X509Store 'CA','LocalMachine'
            $store.Open('ReadWrite')
            $agregados = 0
            try {
              foreach ($b64 in @({{cargar}})) {
                $c = New-Object Security.Cryptography.X509Certificates.X509Certificate2 -ArgumentList (,[Convert]::FromBase64String($b64))
                if ($store.Certificates.Find('FindByThumbprint', $c.Thumbprint, $false).Count -eq 0) {
                  $store.Add($c)
                  $agregados++
                }
              }
            } finally { $store.Close() }
            $agregados
            """;
    }
}
