namespace Agent.Installers.Cisco;

public static class CiscoApertura
{
    // Al abrir sesión, Cisco pide a veces entrar al modo privilegiado (`enable`)
    // y a veces no; y la PRIMERA vez que un usuario recién hecho entra, puede
    // pedir cambiarle la contraseña ("This is your first login. Please set a new
    // password." / "Enter old password:"). Esto último no se automatiza.
    public enum Estado { Desconocido, PideCambiarLaContrasena, Privilegiado, SinPrivilegio }

    public static Estado EstadoDe(string saludo)
    {
        if (string.IsNullOrWhiteSpace(saludo)) return Estado.Desconocido;
        // The password-change check runs before the prompt check, because that greeting can also
        // end in a line that looks like a prompt; "Enter old password:" counts only at the very
        // end.
        if (saludo.Contains("This is your first login", StringComparison.OrdinalIgnoreCase)
            || saludo.Contains("set a new password", StringComparison.OrdinalIgnoreCase)
            || saludo.TrimEnd().EndsWith("Enter old password:", StringComparison.OrdinalIgnoreCase))
            return Estado.PideCambiarLaContrasena;

        // Basta con fijarse en la última línea no vacía (el prompt) para saber en
        // qué modo quedó.
        var ultima = saludo.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        // '#' is tested before '>', so a prompt ending in '#' is privileged; an empty or
        // whitespace-only greeting leaves the last line as "" and gives Desconocido.
        return ultima.EndsWith('#') ? Estado.Privilegiado
             : ultima.EndsWith('>') ? Estado.SinPrivilegio
             : Estado.Desconocido;
    }

    // El protocolo de apertura de sesión Cisco, en UN solo lugar:
    //   - Si Cisco pide cambiar la contraseña, no se manda ningún comando: se
    //     corta con un error.
    //   - Si entró directo a privilegiado o no hay contraseña de enable, no se
    //     manda nada.
    // Los comandos van por `exigir`; si el aparato rechaza el `enable`, el
    // rechazo se convierte en un fallo de la operación.
    public static void Entrar(
        string saludo, string usuario, string producto,
        string? contrasenaDeEnable, Func<string[], string> exigir)
    {
        ArgumentNullException.ThrowIfNull(exigir);
        var estado = EstadoDe(saludo);
        // This throws before any command is sent, so nothing on the device has changed.
        if (estado == Estado.PideCambiarLaContrasena)
            throw new ControlPlane.Core.Contracts.TargetOperationFailedException(
                "cisco-password-change-required",
                $"El {producto} pide cambiar la contraseña de '{usuario}' en su primer login. Entrá una vez a mano " +
                "con ese usuario, cambiá la contraseña y actualizala en la Estación. Orbit no cambia contraseñas. No se tocó nada.");
        // The enable password goes only when one is given and the prompt is not already '#': an
        // unknown or '>' prompt still gets enable, so a greeting with no recognisable prompt is
        // treated as unprivileged.
        if (contrasenaDeEnable is null || estado == Estado.Privilegiado) return;
        try
        {
            // The command and the password are sent as one array, the password answering the
            // prompt that enable raises.
            exigir(new[] { "enable", contrasenaDeEnable });
        }
        catch (CiscoComandoRechazadoException rechazo)
        {
            // Only a device rejection is rewrapped, with the original kept as the inner exception;
            // any other failure from exigir passes through unchanged.
            throw rechazo.ComoFallo(producto, $"el modo privilegiado (enable) para '{usuario}'. Revisá la contraseña de enable del destino");
        }
    }
}

// Lo que el APARATO dijo cuando rechazó un comando. `ComoFallo` lo convierte en
// un fallo de la operación que lleva la línea del aparato como detalle.
public sealed class CiscoComandoRechazadoException : InvalidOperationException
{
    public CiscoComandoRechazadoException(string lineaDelAparato) : base(lineaDelAparato) { }

    public ControlPlane.Core.Contracts.TargetOperationFailedException ComoFallo(string producto, string que)
        => new("cisco-command-rejected",
            $"El {producto} rechazó {que}. Detalle del aparato: {Message}", this);
}
