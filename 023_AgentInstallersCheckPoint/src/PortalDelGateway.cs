namespace Agent.Installers.CheckPoint;

/// <summary>
/// Las hojas del gateway que levantan un portal, y por tanto sirven el certificado que se le escribe.
/// Sin ninguna, el 443 lo atiende el portal de Gaia y el certificado no lo serviría nadie.
/// </summary>
[Flags]
public enum PortalDelGateway
{
    Ninguno = 0,

    /// <summary>Mobile Access (el Platform Portal del gateway).</summary>
    MobileAccess = 1,

    /// <summary>El portal cautivo de Identity Awareness (browser-based authentication).</summary>
    PortalCautivo = 2,

    /// <summary>El portal de UserCheck.</summary>
    UserCheck = 4,
}
