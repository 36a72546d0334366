/*
 * Applies a TLS certificate to a local SQL Server instance on Windows. It imports a PFX into the
 * LocalMachine My store and returns its thumbprint, reads and writes the instance's Certificate
 * registry value, grants the service account read access to the private key file, and restarts the
 * service. It also reads TCP and port settings into an EstadoDeRed and turns TCP on or off. The
 * class keeps no state: each method opens its own store, registry key or service handle and
 * releases it before returning. Instance discovery and firewall opening always throw, and the
 * network read always reports the firewall as open, so no firewall step is requested.
 */
using ControlPlane.Core.Security;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;

namespace Agent.Installers.SqlServer;

/// <summary>
/// The concrete Windows implementation of <see cref="ISqlServerCertOps"/>. It imports certificates into
/// the machine store, reads and writes the instance's registry settings, grants the service account
/// read access to the certificate's private key file and restarts the service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SqlServerCertOps : ISqlServerCertOps, IAsyncDisposable
{
    /// <summary>
    /// Every registry path below is built under HKLM from this root plus the caller's instance key;
    /// for instance key "Inst" the certificate value lives at SOFTWARE\Microsoft\Microsoft SQL
    /// Server\Inst\MSSQLServer\SuperSocketNetLib.
    /// </summary>
    private const string SqlServerRoot = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    /// <summary>
    /// After the cancellation check this always throws synchronously, so callers get an exception
    /// from the call itself rather than a faulted task.
    /// </summary>
    public Task<SqlServerInstancia> ResolverInstanciaAsync(string nombreDeInstancia, string idDeclarado, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // En modo local no hay descubrimiento de instancia: el destino tiene que declarar su id de
        // registro.
        throw new NotSupportedException(
            "El modo local de SQL Server no sabe descubrir qué instancia administra este destino. El " +
            "producto sólo ofrece el modo WsMan —la fábrica rechaza el local antes de abrir ninguna " +
            "sesión—, así que este camino no debería alcanzarse; si se alcanzó, el destino tiene que " +
            "fijar su id de registro en las opciones avanzadas.");
    }

    public Task ImportIntermediatesAsync(IReadOnlyList<byte[]> intermedios, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        IntermediosDeWindows.ImportarEnLaMaquina(intermedios);
        return Task.CompletedTask;
    }

    public Task<string> ImportPfxAsync(byte[] pfxBytes, string password, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // MachineKeySet puts the private key in the machine key store, and PersistKeySet keeps it
        // on disk after this object is disposed at the end of the method, so the copy added to the
        // store keeps a usable key.
        using var cert = new X509Certificate2(
            pfxBytes,
            password,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

        using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
        }

        // The thumbprint is returned as .NET formats it, as uppercase hex; no case conversion is
        // done here.
        return Task.FromResult(cert.Thumbprint);
    }

    public Task<string?> ReadCertificateThumbprintAsync(string instanceRegistryKey, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureWindows();

        var subKey = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        using var key = Registry.LocalMachine.OpenSubKey(subKey, writable: false);
        // A missing key, a missing value, a non-string value and a blank string all come back as
        // null, so callers cannot tell an absent key from an unset certificate.
        var current = key?.GetValue("Certificate") as string;
        return Task.FromResult(string.IsNullOrWhiteSpace(current) ? null : current);
    }

    public Task WriteCertificateThumbprintAsync(string instanceRegistryKey, string thumbprintLowerHex, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureWindows();

        var subKey = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";
        // The key is opened for writing, created if absent, and only if both fail does this throw;
        // the thumbprint is stored exactly as passed.
        using var key = Registry.LocalMachine.OpenSubKey(subKey, writable: true)
            ?? Registry.LocalMachine.CreateSubKey(subKey, writable: true)
            ?? throw new InvalidOperationException($"No se pudo abrir la clave de registro SQL: {subKey}");

        key.SetValue("Certificate", thumbprintLowerHex, RegistryValueKind.String);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each case where no grant can be made returns false instead of throwing: no service account,
    /// an account with no SID, a missing certificate or private key, no key file found, or access
    /// denied on write. Other exceptions propagate.
    /// </summary>
    public Task<bool> TryGrantPrivateKeyReadAsync(string storeThumbprint, string serviceName, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureWindows();

        var serviceAccount = ResolveServiceAccount(serviceName);
        // The service's ObjectName registry value holds its logon account name.
        if (string.IsNullOrWhiteSpace(serviceAccount)) return Task.FromResult(false);

        // LocalSystem resolves to "NT AUTHORITY\SYSTEM" in the ACL.
        if (string.Equals(serviceAccount, "LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            serviceAccount = @"NT AUTHORITY\SYSTEM";
        }

        SecurityIdentifier sid;
        try
        {
            // Translate throws IdentityNotMappedException, a SystemException, when the name has no
            // SID on this host.
            sid = (SecurityIdentifier)new NTAccount(serviceAccount).Translate(typeof(SecurityIdentifier));
        }
        catch (SystemException)
        {
            // The account cannot be resolved to a SID on this host, so the ACE isn't grantable.
            return Task.FromResult(false);
        }

        using var cert = EnElAlmacenDeLaMaquina(storeThumbprint);
        if (cert is null || !cert.HasPrivateKey) return Task.FromResult(false);

        var keyFilePath = ArchivoDeLaClave(cert);
        if (keyFilePath is null) return Task.FromResult(false);

        var fileInfo = new FileInfo(keyFilePath);
        var acl = fileInfo.GetAccessControl(AccessControlSections.Access);

        // Explicit and inherited rules both count, so a key file that already inherits read access
        // is left unchanged.
        if (YaPuedeLeer(acl, sid))
        {
            // Already readable — nothing to do; a repeat run is safe and simply reports success.
            return Task.FromResult(true);
        }

        // This changes only the in-memory ACL; the file is untouched until SetAccessControl runs.
        acl.AddAccessRule(new FileSystemAccessRule(
            sid, FileSystemRights.Read, AccessControlType.Allow));
        try
        {
            fileInfo.SetAccessControl(acl);
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }

        // SetAccessControl does not confirm that the rule took effect, so the ACL is read back.
        var releida = new FileInfo(keyFilePath).GetAccessControl(AccessControlSections.Access);
        return Task.FromResult(YaPuedeLeer(releida, sid));
    }

    private static X509Certificate2? EnElAlmacenDeLaMaquina(string storeThumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2? found = null;
        // validOnly is false so expired or untrusted certificates are still found; if several
        // match, the first is kept and the rest are disposed.
        foreach (var match in store.Certificates.Find(X509FindType.FindByThumbprint, storeThumbprint, validOnly: false))
        {
            if (found is null) found = match;
            else match.Dispose();
        }
        return found;
    }

    private static bool YaPuedeLeer(FileSecurity acl, SecurityIdentifier sid)
    {
        // A rule counts only if it is Allow, names this exact SID (group membership is not
        // considered) and carries every bit of Read, so a rule with only ReadData does not count.
        // Deny rules are not weighed.
        return acl.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Any(r =>
                r.AccessControlType == AccessControlType.Allow &&
                r.IdentityReference.Equals(sid) &&
                (r.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read);
    }

    /// <summary>
    /// Resolves the on-disk key file for a machine-store certificate's private key container.
    /// Legacy Cryptography API RSA machine keys live under <c>Crypto\RSA\MachineKeys</c> and
    /// Cryptography Next Generation keys under <c>Crypto\Keys</c>, both in the
    /// <c>CommonApplicationData</c> folder.
    /// </summary>
    private static string? ArchivoDeLaClave(X509Certificate2 cert)
    {
        var containerName = NombreDelContenedor(cert);
        // With no container name there is no file to look for, and the caller reports false.
        if (string.IsNullOrEmpty(containerName)) return null;

        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        string[] candidateRoots =
        [
            System.IO.Path.Combine(programData, "Microsoft", "Crypto", "RSA", "MachineKeys"),
            System.IO.Path.Combine(programData, "Microsoft", "Crypto", "Keys"),
        ];

        // The legacy RSA folder is tried before the CNG folder; the first existing file wins, and
        // null means neither exists.
        return candidateRoots
            .Select(root => System.IO.Path.Combine(root, containerName))
            .FirstOrDefault(System.IO.File.Exists);
    }

    private static string? NombreDelContenedor(X509Certificate2 cert)
    {
        // RSA is tried first. CNG keys give Key.UniqueName and CSP keys give
        // UniqueKeyContainerName, the key file's name inside the folders above. Keys of any other
        // kind yield null.
        using var rsa = cert.GetRSAPrivateKey();
        switch (rsa)
        {
            case RSACng cngRsa:
                return cngRsa.Key.UniqueName;
            case RSACryptoServiceProvider csp:
                return csp.CspKeyContainerInfo.UniqueKeyContainerName;
        }

        using var ecdsa = cert.GetECDsaPrivateKey();
        if (ecdsa is ECDsaCng cngEcdsa)
        {
            return cngEcdsa.Key.UniqueName;
        }

        return null;
    }

    public Task<EstadoDeRed> ReadNetworkStateAsync(string instanceRegistryKey, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureWindows();

        var baseSubKey = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib";

        bool tcpHabilitado;
        using (var tcpKey = Registry.LocalMachine.OpenSubKey($@"{baseSubKey}\Tcp", writable: false))
        {
            // Only a DWORD equal to 1 means enabled; a missing key, a missing value, a string "1"
            // or 0 all give false.
            tcpHabilitado = tcpKey?.GetValue("Enabled") is int enabled && enabled == 1;
        }

        // El firewall no se lee: ver el campo FirewallAbierto de EstadoDeRed.
        using var ipAllKey = Registry.LocalMachine.OpenSubKey($@"{baseSubKey}\Tcp\IPAll", writable: false);
        // Both IPAll values are read as trimmed strings, and a missing key or value becomes empty.
        var tcpPortRaw = (ipAllKey?.GetValue("TcpPort") as string)?.Trim() ?? string.Empty;
        var tcpDynamicRaw = (ipAllKey?.GetValue("TcpDynamicPorts") as string)?.Trim() ?? string.Empty;

        // "1433" gives 1433, while "", "0", "abc" or a list such as "1433,1434" fail the parse or
        // the positive check and give null.
        int? puertoFijo = int.TryParse(tcpPortRaw, out var parsed) && parsed > 0 ? parsed : null;
        // Any non-empty TcpDynamicPorts text counts as dynamic, including "0"; with that flag set
        // LoQueFalta never asks for the firewall.
        var puertoDinamico = tcpDynamicRaw.Length > 0;

        // FirewallAbierto is always true here, so states from this reader never make LoQueFalta
        // list the firewall token.
        return Task.FromResult(new EstadoDeRed(tcpHabilitado, puertoFijo, puertoDinamico, FirewallAbierto: true));
    }

    public Task SetTcpEnabledAsync(string instanceRegistryKey, bool enabled, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureWindows();

        var subKey = $@"{SqlServerRoot}\{instanceRegistryKey}\MSSQLServer\SuperSocketNetLib\Tcp";
        // Unlike the certificate write, this does not create the key: a missing Tcp key throws.
        using var key = Registry.LocalMachine.OpenSubKey(subKey, writable: true)
            ?? throw new InvalidOperationException($"No se pudo abrir la clave de registro del protocolo TCP de SQL Server: {subKey}");

        // 1 or 0 is written as a DWORD, the only form ReadNetworkStateAsync reads as enabled.
        key.SetValue("Enabled", enabled ? 1 : 0, RegistryValueKind.DWord);
        return Task.CompletedTask;
    }

    public Task OpenFirewallAsync(int puerto, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // El modo local no administra el firewall; la lectura del estado de red ya lo declara abierto.
        throw new PlatformNotSupportedException(
            "El modo local de SQL Server no administra el firewall del servidor: su lectura del estado " +
            "de red contesta que el puerto ya está abierto justamente porque no puede saberlo, y por " +
            "eso el despliegue no debería pedir esta operación. Llegar acá significa que la lectura y " +
            "la escritura dejaron de ser el par que son.");
    }

    private static string? ResolveServiceAccount(string serviceName)
    {
        // Null comes back if the service key or its ObjectName value is absent.
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", writable: false);
        return key?.GetValue("ObjectName") as string;
    }

    public async Task RestartServiceAsync(string serviceName, CancellationToken ct)
    {
        // ct is not checked up front; it only cuts short the status waits.
        EnsureWindows();

        using var sc = new ServiceController(serviceName);
        // A service already Stopped or StopPending gets no Stop call and goes straight to Start
        // without waiting for Stopped.
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
        {
            sc.Stop();
            await WaitForStatusAsync(sc, ServiceControllerStatus.Stopped, ct);
        }

        sc.Start();
        await WaitForStatusAsync(sc, ServiceControllerStatus.Running, ct);
    }

    private static async Task WaitForStatusAsync(ServiceController sc, ServiceControllerStatus target, CancellationToken ct)
    {
        // Polls every 500 ms with no timeout. A wait for Running ends with an exception if the
        // service falls back to Stopped; otherwise only cancellation of ct ends it.
        while (true)
        {
            // ServiceController caches Status, so without Refresh the loop would keep seeing the
            // first value read.
            sc.Refresh();
            var status = sc.Status;
            if (status == target) return;
            if (target == ServiceControllerStatus.Running && status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException($"El servicio {sc.ServiceName} se detuvo en lugar de iniciarse.");
            }
            // Cancelling ct makes Task.Delay throw, which ends the wait with an exception rather
            // than a return.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
    }

    /// <summary>
    /// Nothing is held between calls, so disposal has no work to do.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static void EnsureWindows()
    {
        // The certificate import, intermediate import, instance and firewall methods do not call
        // this check.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("La gestión de certificados de SQL Server requiere un agente Windows.");
        }
    }
}
