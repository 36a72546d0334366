namespace Agent.Installers.Juniper;

using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

using ControlPlane.Core.Contracts;

/// <summary>
/// Una sesión de la CLI del Junos: SSH con contraseña a <c>Host:PuertoResuelto</c>, la llave del host
/// fijada a <see cref="JuniperConexion.HostKeyFingerprint"/>, el preámbulo que apaga la paginación y el
/// prompt que <see cref="JuniperLectura"/> reconoce. Las subidas van aparte, por SFTP.
/// </summary>
public sealed class JuniperSesion : IDisposable
{
    private readonly SshClient _cliente;
    private readonly ShellStream _shell;
    private readonly ITerminalJunos _terminal;
    private readonly string _prompt;

    private JuniperSesion(SshClient cliente, ShellStream shell, ITerminalJunos terminal, string prompt)
    {
        _cliente = cliente;
        _shell = shell;
        _terminal = terminal;
        _prompt = prompt;
    }

    /// <summary>Entra a la CLI: conecta, manda el preámbulo y espera el prompt.</summary>
    public static async Task<JuniperSesion> AbrirAsync(JuniperConexion conn, CancellationToken ct)
    {
        var cliente = new SshClient(Datos(conn, out var verificacion));
        try
        {
            await ConectarAsync(cliente, conn, verificacion, ct);
            var shell = cliente.CreateShellStream("vt100", 200, 50, 0, 0, 64 * 1024);
            var terminal = new TerminalDeShell(shell);
            // El saludo más un prompt por orden del preámbulo es lo que Entrar cuenta.
            foreach (var orden in JuniperComandos.PreambuloDeSesion())
                terminal.Escribir(orden);
            var prompt = JuniperLectura.Entrar(terminal, conn.Host, ct);
            return new JuniperSesion(cliente, shell, terminal, prompt);
        }
        catch
        {
            cliente.Dispose();
            throw;
        }
    }

    /// <summary>Escribe <paramref name="contenido"/> en <paramref name="ruta"/> del equipo por SFTP.</summary>
    public static async Task SubirAsync(JuniperConexion conn, string ruta, string contenido, CancellationToken ct)
    {
        using var sftp = new SftpClient(Datos(conn, out var verificacion));
        await ConectarAsync(sftp, conn, verificacion, ct);
        using var datos = new MemoryStream(Encoding.UTF8.GetBytes(contenido));
        await sftp.UploadFileAsync(datos, ruta, ct);
    }

    /// <summary>Manda los comandos y devuelve lo que contestó el equipo hasta que volvió el prompt.</summary>
    public string Ejecutar(CancellationToken ct, params string[] comandos)
        => JuniperLectura.Ejecutar(_terminal, _prompt, ct, comandos);

    public void Dispose()
    {
        _shell.Dispose();
        _cliente.Dispose();
    }

    private static ConnectionInfo Datos(JuniperConexion conn, out SshHostKeyVerification verificacion)
    {
        try
        {
            verificacion = new SshHostKeyVerification(conn.Host, conn.HostKeyFingerprint ?? "");
        }
        catch (ArgumentException ex)
        {
            throw new TargetOperationFailedException(TargetFailureTokens.JuniperSinHuellaDeHost,
                $"La conexión al Junos '{conn.Host}' no tiene fijada la huella de la llave del host: no se conecta.", ex);
        }
        return new ConnectionInfo(conn.Host, conn.PuertoResuelto, conn.Username,
            new PasswordAuthenticationMethod(conn.Username, conn.Password));
    }

    /// <summary>
    /// Conecta aceptando solo la llave fijada; la contraseña rechazada porque el equipo solo ofrece llave
    /// pública sale con su token (<see cref="JuniperAutenticacion"/>).
    /// </summary>
    private static async Task ConectarAsync(BaseClient cliente, JuniperConexion conn, SshHostKeyVerification verificacion,
        CancellationToken ct)
    {
        cliente.HostKeyReceived += (_, e) => e.CanTrust = verificacion.Accept(e.FingerPrintSHA256);
        try
        {
            await cliente.ConnectAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!verificacion.Verified)
                throw new SshHostKeyMismatchException(conn.Host, verificacion.Presented, ex);
            if (JuniperAutenticacion.Traducir(ex, conn.Host) is { } rechazo)
                throw rechazo;
            if (cliente is SftpClient && ex is SshException)
                throw new TargetOperationFailedException(TargetFailureTokens.JuniperSinSftp,
                    $"El Junos '{conn.Host}' no abrió SFTP para subir el certificado: {ex.Message}", ex);
            throw;
        }
        verificacion.EnsureVerified();
    }

    /// <summary>La terminal del shell SSH: cada orden es una línea.</summary>
    private sealed class TerminalDeShell(ShellStream shell) : ITerminalJunos
    {
        public DateTime Ahora => DateTime.UtcNow;

        public void Esperar(int ms) => Thread.Sleep(ms);

        public string Leer() => shell.DataAvailable ? shell.Read() : string.Empty;

        public void Escribir(string comando)
        {
            shell.WriteLine(comando);
            shell.Flush();
        }
    }
}
