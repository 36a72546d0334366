// VaultFileSecurity — permisos estrictos para los archivos del bóveda de credenciales.
//
// El bóveda y su backup se crean con este helper, así que sólo el dueño del proceso y las
// identidades de administración pueden leerlos.
//
// Linux: chmod 0600 (UserRead|UserWrite).
//
// Windows: DACL PROTEGIDA (sin herencia del directorio) con LocalSystem y Administrators
// FullControl, LocalService Modify y el usuario del proceso actual FullControl.
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ControlPlane.Core.Security;

public static partial class VaultFileSecurity
{
    /// <summary>
    /// Owner read and write only (octal 0600). Group and others get nothing, not even execute.
    /// </summary>
    private const UnixFileMode SóloElDueño = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Crea (o trunca) el archivo del bóveda con permisos únicamente para el dueño del proceso.</summary>
    public static FileStream CreateRestricted(string path)
    {
        // Se crea el archivo vacío, se restringe y se vuelve a abrir para escribirlo:
        // el contenido sólo se escribe cuando los permisos ya están aplicados.
        using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { }
        // This runs after the creating handle is closed, so an existing vault has already been
        // truncated to zero bytes when its permissions change.
        Close(path);
        // FileMode.Open, not Create, so the file just restricted is reused rather than recreated.
        // It throws if the file vanished in between.
        return new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Copia el archivo a un destino creado con permisos restringidos.
    /// </summary>
    public static void CopyRestricted(string source, string destination)
    {
        // ReadWrite sharing lets the copy go ahead while another handle still has the source open
        // for writing.
        using var origen = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The destination is restricted before any byte is copied into it.
        using var destino = CreateRestricted(destination);
        origen.CopyTo(destino);
    }

    private static void Close(string path)
    {
        // Windows takes the ACL path. Every other platform gets the unix mode instead.
        if (OperatingSystem.IsWindows())
        {
            // En Windows no hay modo unix; se reemplaza la DACL por una con herencia
            // desactivada y sólo las identidades de Principals().
            Restrict(new FileInfo(path));
            return;
        }
        // Unix puro: los permisos del dueño son la única instrucción que el archivo obedece.
        File.SetUnixFileMode(path, SóloElDueño);
    }

    /// <summary>
    /// True cuando la herencia está cortada y ninguna regla concede acceso a los grupos
    /// genéricos (Todos, Usuarios, Usuarios autenticados).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool IsRestricted(FileSystemSecurity security)
    {
        // Inherited rules count as well, so an unprotected DACL fails even when no generic group
        // appears in it yet.
        if (!security.AreAccessRulesProtected) return false;                 // herencia activa
        // Any rule naming a generic group fails the check, whether it allows or denies.
        return !security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .Any(rule => Generic.Any(sid => rule.IdentityReference.Equals(sid)));
    }

    [SupportedOSPlatform("windows")]
    private static T? Inspect<T>(Func<T> read) where T : FileSystemSecurity
    {
        // Lacking the right to read the ACL yields null instead of an exception.
        try { return read(); }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Intenta la escritura; devuelve CouldNotRestrict cuando no tiene permiso para
    /// cambiar la ACL.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static VaultRestriction Persist(Action write)
    {
        try
        {
            write();
            return VaultRestriction.Restricted;
        }
        catch (UnauthorizedAccessException)
        {
            // Only UnauthorizedAccessException becomes CouldNotRestrict. Any other failure
            // propagates to the caller.
            return VaultRestriction.CouldNotRestrict;
        }
    }

    [SupportedOSPlatform("windows")]
    private static readonly SecurityIdentifier[] Generic =        // grupos genéricos que no deben tener acceso
    [
        new(WellKnownSidType.WorldSid, null),           // Todos
        new(WellKnownSidType.BuiltinUsersSid, null),    // Usuarios locales
        new(WellKnownSidType.AuthenticatedUserSid, null),
    ];

    [SupportedOSPlatform("windows")]
    private static void Apply(FileSystemSecurity security, InheritanceFlags inheritance)
    {
        // Protection must come first. With preserveInheritance false, inherited rules are dropped,
        // leaving only explicit ones to remove below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Only explicit rules are listed, because the inherited ones are already gone.
        foreach (var ace in security.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>())
            security.RemoveAccessRuleSpecific(ace);
        // Every granted rule gets the same inheritance flags and is an Allow rule.
        foreach (var (identity, rights) in Principals())
            security.AddAccessRule(new FileSystemAccessRule(identity, rights, inheritance, PropagationFlags.None, AccessControlType.Allow));
    }

    /// <summary>
    /// Los principales con acceso al bóveda en Windows y sus permisos, por SID y no por
    /// nombre, porque los nombres de cuenta dependen del idioma del sistema.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<(IdentityReference Identity, FileSystemRights Rights)> Principals()
    {
        yield return (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
        yield return (new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl);
        // Modify lets LocalService read, write and delete, but not change permissions or take
        // ownership.
        yield return (new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), FileSystemRights.Modify);

        // El usuario del proceso actual, que vuelve a abrir el archivo para escribirlo.
        var propio = WindowsIdentity.GetCurrent().User;
        // User is null when the identity has no user SID. The process then gets no rule of its
        // own.
        if (propio is not null)
            yield return (propio, FileSystemRights.FullControl);
    }
}
