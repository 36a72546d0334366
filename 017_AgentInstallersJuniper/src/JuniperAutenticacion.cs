namespace Agent.Installers.Juniper;

using Renci.SshNet.Common;

using ControlPlane.Core.Contracts;

/// <summary>
/// El rechazo de contraseña del Junos del borde. SSH.NET levanta un
/// <see cref="SshAuthenticationException"/> cuyo mensaje lista entre paréntesis los métodos
/// que ofrece el servidor; cuando el único es la llave pública, el equipo no acepta
/// contraseña y eso se traduce en un fallo que lo dice.
/// </summary>
public static class JuniperAutenticacion
{
    /// <summary>
    /// El fracaso por contraseña deshabilitada, leído del motivo que da SSH.NET. Cualquier
    /// otro motivo devuelve <c>null</c> y lo trata el llamador como siempre.
    /// </summary>
    public static TargetOperationFailedException? Traducir(Exception ex, string host)
    {
        if (ex is not SshAuthenticationException auth)
            return null;

        var motivo = auth.Message;
        // The last pair of brackets is used, so text in brackets earlier in the message does not
        // count.
        var abre = motivo.LastIndexOf('(');
        var cierra = motivo.LastIndexOf(')');
        if (abre < 0 || cierra < abre)
            return null;

        var methods = motivo[(abre + 1)..cierra]
            .Split(',', StringSplitOptions.TrimEntries);
        // Only a list that is exactly "publickey" is translated; "publickey,password" returns
        // null.
        if (methods is not { Length: 1 } || methods[0] != "publickey")
            return null;

        return new TargetOperationFailedException("juniper-ssh-password-disabled",
            $"El Junos '{host}' no acepta contraseña por SSH: sólo ofrece llave pública. La conexión del " +
            "destino usa contraseña, así que hay que habilitarla en el equipo para la cuenta de Orbit " +
            "(en el vSRX de AWS la deshabilita `set groups aws-default system services ssh no-passwords`).",
            ex);
    }
}
