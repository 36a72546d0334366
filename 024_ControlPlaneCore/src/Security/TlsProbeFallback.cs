using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlPlane.Core.Security;

/// <summary>
/// Fallback del endpoint del servidor para la sonda TLS.
/// El flujo invocador provee la función que resuelve la dirección del servidor y las pruebas
/// TLS solo la consumen.
///
/// El fallback es un flujo AMBIENT (AsyncLocal): se hereda en todo el grafo asíncrono del
/// flujo invocador que lo abrió, de modo que toda prueba TLS de esas rutas ve el mismo
/// identificador de servidor. El alcance solo lo corta otro contexto de fallback.
/// </summary>
public sealed class TlsProbeFallback : IDisposable
{
    /// <summary>
    /// AsyncLocal flows to awaited and spawned continuations, so every probe under the opener sees
    /// the same instance.
    /// </summary>
    private static readonly AsyncLocal<TlsProbeFallback?> Vigente = new();

    private readonly Func<CancellationToken, Task<string>> direccionDelServidor;
    private readonly TlsProbeFallback? anterior;
    private string? direccion;
    private bool leida;
    private int usos;
    private int usosSinConexion;
    // Ambitos: mientras haya un ambito abierto, toda resolucion del vigente se
    // trata como resolucion contra el servidor. Contador, no bandera: los anidados cierran sin competir.
    private int ambitosContraElServidor;

    /// <summary>
    /// Each new context remembers the current one and replaces it; Dispose puts the remembered one
    /// back, giving nested scopes stack order.
    /// </summary>
    private TlsProbeFallback(Func<CancellationToken, Task<string>> direccionDelServidor)
    {
        this.direccionDelServidor = direccionDelServidor;
        this.anterior = Vigente.Value;
        Vigente.Value = this;
    }

    /// <summary>
    /// Abre un contexto de fallback: lo que se resuelva dentro del flujo asíncrono del
    /// invocador verá su dirección hasta el <see cref="Dispose"/>. El fetch se efectúa en
    /// la primera consulta del ámbito y se memoiza para el resto; un resultado vacío
    /// significa «sin conexión». Dispóngalo en un finally ligado a su trabajo de fondo.
    /// </summary>
    public static TlsProbeFallback Abrir(Func<CancellationToken, Task<string>> direccionDelServidor)
    {
        ArgumentNullException.ThrowIfNull(direccionDelServidor);
        return new TlsProbeFallback(direccionDelServidor);
    }

    /// <summary>
    /// Número de pruebas TLS que han consultado este fallback: la capacidad de observar que
    /// de verdad hubo un salto.
    /// </summary>
    public int Usos => Volatile.Read(ref usos);

    /// <summary>
    /// Usos del fallback que han acabado SIN CONEXIÓN, anotados por el
    /// consumidor cuando no obtuvo dirección; alimenta la telemetría de desenlace.
    /// </summary>
    public int UsosSinConexion => Volatile.Read(ref usosSinConexion);

    /// <summary>
    /// Fallback vigente del flujo asíncrono actual, o null si ningún ámbito está abierto.
    /// </summary>
    internal static TlsProbeFallback? Actual => Vigente.Value;

    internal async Task<string?> DireccionAsync(CancellationToken ct)
    {
        // The fetch runs once per context; an empty or whitespace result is memoized as null,
        // meaning no connection, and is not retried.
        if (!leida)
        {
            var resuelta = await direccionDelServidor(ct);
            // Surrounding whitespace is trimmed, so " host:443 " is stored as "host:443".
            direccion = string.IsNullOrWhiteSpace(resuelta) ? null : resuelta.Trim();
            leida = true;
        }
        return direccion;
    }

    /// <summary>
    /// Anota un uso de este fallback. <paramref name="sinConexion"/> marca que este uso ha
    /// acabado sin dirección (fetch nulo o en blanco): el contador alimenta la telemetría del
    /// desenlace.
    /// </summary>
    internal void AnotarUso(bool sinConexion)
    {
        // The no-connection counter is bumped before the total, so a reader never sees it exceed
        // Usos on this path.
        if (sinConexion) Interlocked.Increment(ref usosSinConexion);
        Interlocked.Increment(ref usos);
    }

    /// <summary>
    /// Anota un uso del fallback vigente del ámbito actual, si lo hay, marcándolo sin
    /// conexión cuando el desenlace no tiene dirección. No hace nada fuera de un ámbito de
    /// fallback.
    /// </summary>
    public static void AnotarUsoEnElFlujo(bool sinConexion = false)
        => Vigente.Value?.AnotarUso(sinConexion);

    /// <summary>
    /// Abre un ámbito: mientras esté abierto, la resolución TLS se trata
    /// como resolución contra el SERVIDOR. Dispóngalo en un finally alrededor de la resolución.
    /// </summary>
    public IDisposable ContraElServidor()
    {
        // A counter so nested scopes each close their own increment; VaAlServidor stays true until
        // the last one closes.
        Interlocked.Increment(ref ambitosContraElServidor);
        return new FinDeContraElServidor(this);
    }

    /// <summary>
    /// Verdad si hay algún ámbito contra el servidor abierto en este fallback.
    /// </summary>
    internal bool VaAlServidor => Volatile.Read(ref ambitosContraElServidor) > 0;

    /// <summary>
    /// Restaura el fallback vigente al del invocador en el que se abrió.
    /// </summary>
    public void Dispose() => Vigente.Value = anterior;

    private sealed class FinDeContraElServidor(TlsProbeFallback respaldo) : IDisposable
    {
        private int cerrado;

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so a double dispose cannot decrement
            // another scope's count.
            if (Interlocked.Exchange(ref cerrado, 1) == 0)
                Interlocked.Decrement(ref respaldo.ambitosContraElServidor);
        }
    }
}
