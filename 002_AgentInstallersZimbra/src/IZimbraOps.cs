namespace Agent.Installers.Zimbra;

/// <summary>
/// Las operaciones en el servidor de Zimbra sobre la sesión SSH abierta (<see cref="ZimbraOps"/>). Quien la
/// abre la cierra: la sesión vive con ella.
/// </summary>
public interface IZimbraOps : IAsyncDisposable
{
    Task PrepararAsync(string area, CancellationToken ct);

    Task EscribirAsync(string ruta, string contenido, bool restringido, CancellationToken ct);

    /// <summary>Corre la orden como el usuario de Zimbra y devuelve su salida y sus errores juntos.</summary>
    Task<string> CorrerAsync(string comando, CancellationToken ct);

    /// <summary>Como <see cref="CorrerAsync"/>, con el exit code aparte y el tope corto de una pregunta.</summary>
    Task<(int Salida, string Contenido)> PreguntarAsync(string comando, CancellationToken ct);

    Task InstalarLaClaveAsync(string area, string raiz, CancellationToken ct);

    Task LimpiarAsync(string area, CancellationToken ct);
}
