namespace Agent.Installers.Zimbra;

using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

using System.Linq;

/// <summary>
/// Abre la conexión al servidor del sitio y se la da al instalador como operaciones.
/// </summary>
public sealed class ZimbraOpsFactory : IZimbraOpsFactory
{
    /// <summary>
    /// Only used to open connections; each AbrirAsync creates a new executor.
    /// </summary>
    private IRemoteExecutorFactory remote;

    public ZimbraOpsFactory(IRemoteExecutorFactory remote) => this.remote = remote;

    /// <summary>
    /// Abre el SSH, averigua como qué cuenta entramos y cómo bajar al usuario de Zimbra antes de trabajar.
    ///
    /// Si no se puede, se corta aquí y se dice por qué, en vez de quedarse esperando en el primer paso.
    /// </summary>
    public async Task<IZimbraOps> AbrirAsync(ZimbraConexion conexion, CancellationToken ct)
    {
        // From here until the return the executor belongs to this method; any exception disposes
        // of it before it is rethrown.
        IRemoteExecutor executor = await remote.ConnectAsync(ConexionRemotaDelDestino.AEndpointRemoto(conexion), ct);

        try
        {
            var averiguado = await executor.RunAsync(ZimbraComandos.QuienSoy(), ct);

            // Si no contestó, o contestó otra cuenta, se prueba si puede bajar con sudo.
            var usuario = averiguado.ExitCode == 0 ? Limpia(averiguado.StandardOutput) : null;
            var cuenta = ZimbraComandos.CuentaDe(usuario);

            if (cuenta is null)
            {
                // Si tampoco puede bajar con sudo, no hay con qué pasarle nada: se corta aquí en vez de
                // fallar al primer paso.
                var sudo = await executor.RunAsync(ZimbraComandos.PuedeBajarConSudo(), ct);
                if (sudo.ExitCode != 0)
                    throw new TargetOperationFailedException("zimbra-account-cannot-become-zimbra",
                        $"La cuenta SSH '{usuario ?? conexion.SshUsername}' no es '{ZimbraComandos.UsuarioDeZimbra}' ni root, " +
                        $"y 'sudo -n -u {ZimbraComandos.UsuarioDeZimbra}' no la deja (exit code {sudo.ExitCode}): pide " +
                        "contraseña o no está permitido. No se tocó nada.");

                // Sudo is only chosen after sudo -n has proved it works without a password, so the
                // sudo -n commands later on will not stop at a prompt.
                cuenta = CuentaDeZimbra.Sudo;
            }

            // cuenta cannot be null here: it was either recognized or set to Sudo.
            return new ZimbraOps(executor, cuenta.Value);
        }
        catch
        {
            // Disposes of the executor on every failure, cancellation included, so no SSH session
            // is left open; the original exception keeps propagating.
            await executor.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// El largo máximo del nombre de cuenta que se lleva a un mensaje.
    /// </summary>
    private const int LargoDeLaCuenta = 64;

    private static string? Limpia(string? salida)
    {
        // Only the first non-empty trimmed line is kept; if there is none, the result is null.
        var linea = salida?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (linea is null) return null;

        // Control characters are stripped and the name is cut to 64 characters, because it goes
        // into an error message.
        var solos = new string(linea.Where(c => !char.IsControl(c)).ToArray());
        return solos.Length > LargoDeLaCuenta ? solos[..LargoDeLaCuenta] : solos;
    }

    /// <summary>
    /// La huella del certificado que el servidor sirve de verdad por HTTPS, para comprobar que el despliegue quedó puesto.
    /// </summary>
    public Task<string> HuellaServidaAsync(string host, int puerto, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, puerto, ct);
}
