namespace Agent.Installers.Zimbra;

using ControlPlane.Core.Contracts;


/// <summary>
/// Pone la sesión SSH abierta detrás de la interfaz que el instalador de Zimbra espera.
///
///   • Los comandos que necesitan los permisos de Zimbra se mandan como ese usuario (<see cref="ZimbraComandos.ComoZimbra"/>).
///
///   • Los archivos se suben y, si no entramos como ese usuario, se le entregan.
/// </summary>
public sealed class ZimbraOps : IZimbraOps, IAsyncDisposable
{
    private IRemoteExecutor executor;
    private CuentaDeZimbra cuenta;

    public ZimbraOps(IRemoteExecutor executor, CuentaDeZimbra cuenta)
    {
        this.executor = executor;
        this.cuenta = cuenta;
    }

    public Task PrepararAsync(string area, CancellationToken ct)
        => ExigirAsync(ZimbraComandos.PrepararArea(area, cuenta), "preparar el área de trabajo", ct);

    /// <summary>
    /// When the session already runs as Zimbra, the file is uploaded directly to its final path.
    /// Otherwise it goes through the load folder and is handed over by EntregarAZimbra.
    /// </summary>
    public async Task EscribirAsync(string ruta, string contenido, bool restringido, CancellationToken ct)
    {
        if (cuenta == CuentaDeZimbra.Zimbra)
        {
            await executor.UploadTextAsync(ruta, contenido, restringido, ct);
            return;
        }

        // La escribimos como nosotros en la carpeta de carga que preparamos, y se la pasamos al usuario de Zimbra.
        var dentro = ruta.LastIndexOf('/');
        // The load folder for "/tmp/orbit-zimbra-x/commercial.crt" is
        // "/tmp/orbit-zimbra-x-carga/commercial.crt". PrepararArea must have created it first, or
        // the upload has nowhere to go. The path has to contain a '/'.
        var origen = ZimbraComandos.AreaDeCarga(ruta[..dentro]) + "/" + ruta[(dentro + 1)..];
        await executor.UploadTextAsync(origen, contenido, restringido, ct);

        // The source file is shredded whether or not the handover succeeds, while the exit code is
        // that of the copy, so a failure still raises here.
        await ExigirAsync(ZimbraComandos.EntregarAZimbra(origen, ruta, cuenta), "pasarle el archivo al usuario de Zimbra", ct);
    }

    /// <summary>
    /// Lo que corre la utilidad, con su salida y sus errores juntos.
    ///
    /// No decide si salió bien: eso lo lee quien llama.
    /// </summary>
    public async Task<string> CorrerAsync(string comando, CancellationToken ct)
    {
        // A timeout (124/137) throws instead of returning partial output. Any other exit code is
        // ignored here.
        var r = await ComoZimbraAsync(comando, ZimbraComandos.TopeDeUnPaso, ct);
        return (r.StandardOutput ?? string.Empty) + "\n" + (r.StandardError ?? string.Empty);
    }

    /// <summary>
    /// Igual que correr, pero con el exit code aparte de lo que salió del comando y con el tope corto de una pregunta.
    /// </summary>
    public async Task<(int Salida, string Contenido)> PreguntarAsync(string comando, CancellationToken ct)
    {
        var r = await ComoZimbraAsync(comando, ZimbraComandos.TopeDeUnaPregunta, ct);
        return (r.ExitCode, (r.StandardOutput ?? string.Empty) + "\n" + (r.StandardError ?? string.Empty));
    }

    /// <summary>
    /// The key is installed as Zimbra so the 0640 file under ssl/ ends up owned by Zimbra.
    /// </summary>
    public Task InstalarLaClaveAsync(string area, string raiz, CancellationToken ct)
        => ExigirAsync(ZimbraComandos.ComoZimbra(ZimbraComandos.InstalarLaClave(area, raiz), cuenta, ZimbraComandos.TopeDeUnaPregunta), "instalar la llave privada", ct);

    /// <summary>
    /// Borra el área de trabajo y, si no entramos como el usuario de Zimbra, también la carpeta de carga.
    ///
    /// Un fallo al limpiar no tumba el trabajo; una cancelación sí sigue su camino.
    /// </summary>
    public async Task LimpiarAsync(string area, CancellationToken ct)
    {
        try
        {
            // A Zimbra session can delete the area directly. Otherwise the area belongs to Zimbra
            // and must be deleted as Zimbra, while the load folder belongs to the connected
            // account.
            if (cuenta == CuentaDeZimbra.Zimbra)
            {
                await executor.RunAsync(ZimbraComandos.BorradoSeguro(area), ct);
                return;
            }

            // El área lleva clave privada: se borra cada archivo con shred.
            await executor.RunAsync(ZimbraComandos.ComoZimbra(ZimbraComandos.BorradoSeguro(area), cuenta, ZimbraComandos.TopeDeUnaPregunta), ct);
            await executor.RunAsync(ZimbraComandos.BorradoSeguro(ZimbraComandos.AreaDeCarga(area)), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Limpiar es de buena fe: un fallo aquí no cambia el resultado.
        }
    }

    /// <summary>
    /// Ownership of the executor passes to this class: disposing ZimbraOps closes the SSH session.
    /// </summary>
    public ValueTask DisposeAsync() => executor.DisposeAsync();

    /// <summary>
    /// Corre la orden como el usuario de Zimbra con su tope.
    ///
    /// <c>124</c> es el exit code de <c>timeout</c> cuando se lo llevó; <c>137</c>, cuando no quiso morir con la señal
    /// normal y lo tuvo que matar. En esos casos se dice que se cortó en vez de devolver una salida a medias.
    /// </summary>
    private async Task<RemoteCommandResult> ComoZimbraAsync(string comando, int tope, CancellationToken ct)
    {
        var r = await executor.RunAsync(ZimbraComandos.ComoZimbra(comando, cuenta, tope), ct);
        // Timeouts are raised as their own exception so that callers never parse truncated output.
        return ZimbraComandos.AgotoElTope(r.ExitCode) ? throw SinRespuesta(tope) : r;
    }

    /// <summary>
    /// The error code "zimbra-command-timeout" is the same one ExigirAsync uses, so both paths
    /// report a timeout the same way.
    /// </summary>
    private static TargetOperationFailedException SinRespuesta(int tope)
        => new("zimbra-command-timeout",
            $"Un comando como el usuario de Zimbra no terminó en {tope} s y se cortó.");

    /// <summary>
    /// Corre la orden y exige exit code cero; si no, falla diciendo qué se estaba haciendo.
    /// </summary>
    private async Task ExigirAsync(string comando, string queHaciamos, CancellationToken ct)
    {
        // The command is sent as it stands. Wrapping it with ComoZimbra, when that is needed, is
        // up to the caller.
        var resultado = await executor.RunAsync(comando, ct);

        if (ZimbraComandos.AgotoElTope(resultado.ExitCode))
            throw new TargetOperationFailedException("zimbra-command-timeout",
                "No se pudo " + queHaciamos + " en el servidor de Zimbra: el comando no terminó y se cortó.");

        // The timeout check comes first, so 124 and 137 never show up as a plain "command-failed".
        if (resultado.ExitCode != 0)
            throw new TargetOperationFailedException("command-failed",
                $"No se pudo {queHaciamos} en el servidor de Zimbra " +
                $"(exit code {resultado.ExitCode}): {resultado.StandardError}");
    }
}
