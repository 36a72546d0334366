using System.Runtime.Versioning;
using System.Security.AccessControl;

namespace ControlPlane.Core.Security;

/// <summary>Cómo quedó un archivo tras intentar restringirlo.</summary>
public enum VaultRestriction
{
    Restricted,
    CouldNotRestrict,
}

public static partial class VaultFileSecurity
{
    /// <summary>
    /// Reemplaza la DACL del archivo por una protegida con solo <see cref="Principals"/>. Sin permiso para
    /// leerla o cambiarla devuelve <see cref="VaultRestriction.CouldNotRestrict"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static VaultRestriction Restrict(FileInfo file)
    {
        var security = Inspect(() => file.GetAccessControl());
        if (security is null) return VaultRestriction.CouldNotRestrict;
        return Persist(() =>
        {
            Apply(security, InheritanceFlags.None);
            file.SetAccessControl(security);
        });
    }
}
