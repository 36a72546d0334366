namespace Agent.Installers.Zimbra;

/// <summary>Como qué cuenta entró la sesión SSH, y por tanto cómo baja al usuario de Zimbra.</summary>
public enum CuentaDeZimbra
{
    /// <summary>Ya es el usuario de Zimbra: las órdenes van directas.</summary>
    Zimbra,

    /// <summary>root: baja con <c>su - zimbra</c>.</summary>
    Root,

    /// <summary>Otra cuenta que baja con <c>sudo -n -u zimbra</c> sin contraseña.</summary>
    Sudo,
}
