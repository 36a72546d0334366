using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Agent.Installers.Cerberus;

/// <summary>
/// Lo que se sabe de la protección de un Cerberus: sus reglas contra abusos, los bloqueos que tiene
/// puestos, la hora que cree el servidor y las direcciones que acepta.
/// </summary>
/// <param name="AhoraDelServidor">
/// Lo que Cerberus cree la hora. Los bloqueos vencen contra ese reloj. Null cuando no se miró:
/// entonces el bloqueo cuenta hasta que venza contra el reloj local.
/// </param>
/// <param name="Permitidas">
/// Direcciones permitidas. Null si nadie las leyó; vacía si no hay ninguna, y entonces no cierra nada.
/// </param>
public sealed record ProteccionDeCerberus(
    ReglasDeBloqueo Reglas,
    IReadOnlyList<BloqueoDeCerberus> Bloqueos,
    DateTimeOffset? AhoraDelServidor = null,
    IReadOnlyList<string>? Permitidas = null);

/// <summary>
/// Lleva la cuenta de las conexiones que Orbit abre contra un servidor y se niega a abrir una que las
/// reglas ya están por cerrar.
/// </summary>
public sealed class GuardianDeSondas(TimeProvider reloj)
{
    /// <summary>
    /// Vigencia de lo aprendido por una conexión a Cerberus.
    /// </summary>
    public static readonly TimeSpan Vigencia = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Sondas que caben en el margen que se deja antes de que las reglas las vuelvan a bloquear.
    /// </summary>
    public const int SondasDeUnCiclo = 3;

    /// <summary>
    /// Vigencia máxima de una reserva.
    /// </summary>
    public static readonly TimeSpan VidaDeLaReserva = TimeSpan.FromMinutes(3);

    /// <summary>
    /// This one lock guards every Estado and the dictionary; every public member takes it before
    /// touching either.
    /// </summary>
    private readonly object cerrojo = new();
    private readonly Dictionary<string, Estado> porServidor =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cuántas conexiones lleva abiertas Orbit contra este servidor.</summary>
    public int ConexionesAbiertas(string servidor)
    {
        lock (cerrojo)
        {
            // Asking about an unknown server creates its state with the default rules and zero
            // connections.
            return De(servidor).Total;
        }
    }

    /// <summary>
    /// Deja en cache lo que dicen las reglas: lo que bloquean a partir de ahora y, si la dirección de
    /// Orbit no figura en su lista, el cerco. Orbit se mide desde su lado, con su reloj: por eso el
    /// vencimiento que trae el servidor se traslada al reloj local al aprenderlo.
    /// </summary>
    /// <param name="direccionPropia">
    /// Dirección desde la que Orbit habla con el Satélite, la que Cerberus ve.
    /// </param>
    public void Anotar(string servidor, ProteccionDeCerberus proteccion, string? direccionPropia)
    {
        lock (cerrojo)
        {
            var estado = De(servidor);
            estado.Reglas = proteccion.Reglas;
            // Worked example: the server says it is 10:00 and the block runs until 10:05, while
            // the local clock reads 09:58. The block then ends at 10:03 local, keeping the 5
            // minutes the server had left.
            var ahora = reloj.GetUtcNow();
            // El servidor manda lo que considera presente para juzgar un bloqueo. Orbit traslada lo que
            // falta para el vencimiento a su propio reloj. Sin la hora del servidor, el bloqueo se juzga
            // contra el reloj local.
            var delServidor = proteccion.AhoraDelServidor ?? ahora;
            // The address counts as outside the list only when the address is known and the list
            // holds at least one entry that does not cover it. A null list (never read) or an
            // empty list never fences the address.
            estado.FueraDeLaLista = direccionPropia is not null
                && proteccion.Permitidas is { Count: > 0 } lista
                && !lista.Any(d => Abarca(d, direccionPropia));
            // La de Orbit, y sólo la suya. Un Satélite vecino tiene la suya y no es éste el que hace las
            // sondas, así que un bloqueo por otra dirección ni prueba ni contradice nada.
            estado.BloqueadaHasta = direccionPropia is null ? null : proteccion.Bloqueos
                .Where(b => b.Hasta > delServidor && Abarca(b.Direccion, direccionPropia))
                .Select<BloqueoDeCerberus, DateTimeOffset?>(b => b.Hasta == DateTimeOffset.MaxValue
                    ? b.Hasta
                    : ahora + (b.Hasta - delServidor))
                .Max();
        }
    }

    /// <summary>
    /// Falla si lo aprendido de este servidor dice que Cerberus tiene bloqueada la dirección de Orbit
    /// o que no la tiene en su lista.
    /// </summary>
    public void ExigirQueNoEsteBloqueada(string servidor)
    {
        lock (cerrojo)
        {
            ExigirAlcanzable(De(servidor), reloj.GetUtcNow(), causa: null);
        }
    }

    /// <summary>
    /// Reserva de antemano las sondas que un cambio va a necesitar. Falla si las reglas no toleran
    /// tantas o si las que quedan libres en la ventana no alcanzan.
    /// </summary>
    public void Reservar(string servidor, int sondas)
    {
        lock (cerrojo)
        {
            var estado = De(servidor);
            var ahora = reloj.GetUtcNow();
            // This check ignores the window. If the rules tolerate fewer probes than requested,
            // waiting can never help, so it fails with the strict-rules error rather than the
            // exhausted one.
            if (estado.Reglas.Toleradas < sondas)
            {
                throw Estrictas(estado);
            }

            Podar(estado, ahora);
            // Any earlier reservation is dropped before counting. A repeated reservation then does
            // not compete with itself, and after a failure nothing is left reserved.
            estado.Reservadas = 0;
            if (estado.Reglas.Toleradas - estado.Conexiones.Count < sondas)
            {
                throw Agotadas(estado, ahora);
            }

            // A new reservation replaces the earlier count; reservations never add up. It lapses
            // after VidaDeLaReserva.
            estado.Reservadas = sondas;
            estado.ReservaHasta = ahora + VidaDeLaReserva;
        }
    }

    public void Liberar(string servidor)
    {
        lock (cerrojo)
        {
            De(servidor).Reservadas = 0;
        }
    }

    /// <summary>
    /// Descarta lo último observado de un servidor: tras tocar su Cerberus, lo que se vuelva a mirar
    /// tiene que mirarse fresco.
    /// </summary>
    public void Invalidar(string servidor)
    {
        lock (cerrojo)
        {
            De(servidor).Vistas.Clear();
        }
    }

    /// <summary>
    /// Mira el certificado del endpoint contando la conexión contra las reglas del servidor. Lo visto hace menos
    /// de <see cref="Vigencia"/> se devuelve sin conectar. Si no, se vuelven a conocer los límites, se exige que la
    /// dirección de Orbit no esté bloqueada ni fuera de la lista, y la conexión se carga a la reserva (si se pide y
    /// queda) o al cupo que la ventana deja libre. Una sonda que no llegó a conectar vuelve al cupo; una que conectó
    /// y falló relee los límites, por si fue ella la que hizo bloquear a Orbit.
    /// </summary>
    public async Task<ServedCertificateObservation> ObservarAsync(
        string servidor, string nombre, int puerto, InicioDeTls inicio,
        Func<CancellationToken, Task<ServedCertificateObservation>> observar,
        Func<CancellationToken, Task> conocerLimites,
        bool conReserva, CancellationToken ct)
    {
        var clave = (nombre.Trim().ToLowerInvariant(), puerto, inicio);
        lock (cerrojo)
        {
            if (De(servidor).Vistas.TryGetValue(clave, out var vista) && reloj.GetUtcNow() - vista.Cuando < Vigencia)
            {
                return vista.Observacion;
            }
        }

        await conocerLimites(ct);

        DateTimeOffset cuando;
        bool deLaReserva;
        lock (cerrojo)
        {
            var estado = De(servidor);
            cuando = reloj.GetUtcNow();
            ExigirAlcanzable(estado, cuando, causa: null);
            Podar(estado, cuando);
            // A lapsed reservation holds no room any more.
            var reservadas = cuando < estado.ReservaHasta ? estado.Reservadas : 0;
            deLaReserva = conReserva && reservadas > 0;
            if (deLaReserva)
            {
                estado.Reservadas--;
            }
            else if (estado.Conexiones.Count + reservadas >= estado.Reglas.Toleradas)
            {
                throw Agotadas(estado, cuando);
            }

            estado.Conexiones.Enqueue(cuando);
            estado.Total++;
        }

        try
        {
            var observacion = await observar(ct);
            lock (cerrojo)
            {
                De(servidor).Vistas[clave] = (observacion, reloj.GetUtcNow());
            }

            return observacion;
        }
        catch (Exception excepción) when (!ct.IsCancellationRequested)
        {
            if (NoHuboConexion(excepción))
            {
                lock (cerrojo)
                {
                    Devolver(De(servidor), cuando, deLaReserva);
                }

                throw;
            }

            await conocerLimites(ct);
            lock (cerrojo)
            {
                ExigirAlcanzable(De(servidor), reloj.GetUtcNow(), excepción);
            }

            throw;
        }
    }

    /// <summary>Si una entrada de la lista de permitidas se deja leer como dirección, rango o red.</summary>
    public static bool EsLegible(string entrada) => Leer(entrada) is not null;

    private GuardianDeSondas.Estado De(string servidor)
    {
        // The key is trimmed and lower-cased, so " Host " and "host" share the same state and the
        // same count.
        var caso = servidor.Trim().ToLowerInvariant();
        if (!porServidor.TryGetValue(caso, out var estado))
        {
            porServidor[caso] = estado = new();
        }

        return estado;
    }

    private static void Podar(Estado estado, DateTimeOffset ahora)
    {
        // Timestamps are queued in arrival order, so pruning stops at the first one still inside
        // the window. One exactly Ventana old is already out.
        while (estado.Conexiones.Count > 0
            && ahora - estado.Conexiones.Peek() >= estado.Reglas.Ventana)
        {
            estado.Conexiones.Dequeue();
        }
    }

    /// <summary>
    /// Si la conexión no llegó a armarse.
    /// </summary>
    private static bool NoHuboConexion(Exception excepción) =>
        ServedCertificateProbe.NoLlegoAConectar(excepción);

    /// <summary>Devuelve al cupo una conexión que no resolvió nada.</summary>
    private void Devolver(Estado estado, DateTimeOffset cuando, bool deLaReserva)
    {
        // Quitar la que le toca y dejar las demás en su orden.
        var todas = estado.Conexiones.ToList();
        // IndexOf removes only the first equal timestamp. If pruning already dropped it, nothing
        // is returned and Total stays as it was.
        var quitar = todas.IndexOf(cuando);
        if (quitar < 0)
        {
            return;
        }

        todas.RemoveAt(quitar);
        estado.Conexiones.Clear();
        foreach (var cada in todas)
        {
            estado.Conexiones.Enqueue(cada);
        }

        estado.Total--;
        // The slot goes back to the reservation only while that reservation is still alive; after
        // it expires, only the window quota recovers.
        if (deLaReserva && reloj.GetUtcNow() < estado.ReservaHasta)
        {
            estado.Reservadas++;
        }
    }

    private void ExigirAlcanzable(Estado estado, DateTimeOffset ahora, Exception? causa)
    {
        if (estado.BloqueadaHasta is { } hasta && hasta > ahora)
        {
            throw Bloqueada(hasta, causa);
        }

        if (estado.FueraDeLaLista)
        {
            throw new TargetOperationFailedException(
                "cerberus-satellite-ip-not-allowed",
                "Cerberus sólo acepta las direcciones de su lista y la del Satélite no está.",
                causa);
        }
    }

    private static TargetOperationFailedException Estrictas(Estado estado) => new(
        TargetFailureTokens.CerberusReglasEstrictasCon(estado.Reglas.Intentos),
        $"Las reglas contra abusos de este Cerberus bloquean a una dirección a las {estado.Reglas.Intentos} "
            + "conexiones sin iniciar sesión, y Orbit necesita más para verificar sin que lo bloquee. Esperar no lo cambia: hay que subir el límite o sacar la dirección del Satélite de esas reglas.");

    private static TargetOperationFailedException Agotadas(Estado estado, DateTimeOffset ahora)
    {
        // Worked example: the oldest connection was at 10:00:00, Ventana is 60 s and it is now
        // 10:00:45, so the wait is 15 s. The message never promises less than 1 s.
        var falta = estado.Conexiones.Count > 0
            ? estado.Conexiones.Peek() + estado.Reglas.Ventana - ahora
            : TimeSpan.Zero;
        var token = TargetFailureTokens.CerberusSondasAgotadasPor((int)Math.Ceiling(falta.TotalSeconds));
        return new TargetOperationFailedException(
            token,
            $"Orbit ya abrió contra este Cerberus las {estado.Reglas.Toleradas} conexiones que sus reglas toleran en {estado.Reglas.Ventana.TotalSeconds:0} s sin bloquear al Satélite, y no abre otra. Se puede reintentar en {Math.Max(falta.TotalSeconds, 1):0} s.");
    }

    /// <summary>
    /// A block with no expiry is reported as 0 minutes in the token, because MaxValue minus now
    /// would not fit a minute count.
    /// </summary>
    private TargetOperationFailedException Bloqueada(DateTimeOffset hasta, Exception? causa) => new(
        TargetFailureTokens.CerberusIpBloqueadaPor(
            hasta == DateTimeOffset.MaxValue
                ? 0
                : (int)Math.Ceiling((hasta - reloj.GetUtcNow()).TotalMinutes)),
        hasta == DateTimeOffset.MaxValue
            ? "Cerberus tiene bloqueada la dirección del Satélite por sus reglas contra abusos, sin fecha de vencimiento."
            : $"Cerberus tiene bloqueada la dirección del Satélite por sus reglas contra abusos hasta las {hasta:HH:mm} UTC. "
                + "No dice nada del certificado: ninguna conexión llega hasta que venza.",
        causa);

    /// <summary>
    /// Si una entrada de la lista cubre la dirección: una IP suelta, un rango con guion o una red con
    /// prefijo o máscara. Si la entrada no se deja leer, queda cubierta sólo por una coincidencia exacta
    /// de texto.
    /// </summary>
    private static bool Abarca(string entrada, string direccion)
    {
        var propia = direccion.Trim();
        if (!IPAddress.TryParse(propia, out var ip))
        {
            return string.Equals(entrada.Trim(), propia, StringComparison.OrdinalIgnoreCase);
        }

        var esta = Canonica(ip).GetAddressBytes();
        // An entry that cannot be read as a range falls back to an exact, case-insensitive text
        // match.
        if (Leer(entrada) is not (var menor, var mayor))
        {
            return string.Equals(entrada.Trim(), propia, StringComparison.OrdinalIgnoreCase);
        }

        // Byte lengths must match, so an IPv4 address is never inside an IPv6 range. IPv4-mapped
        // addresses were already reduced to IPv4 on both sides.
        return menor.Length == esta.Length
            && Comparar(menor, esta) <= 0 && Comparar(esta, mayor) <= 0;
    }

    /// <summary>
    /// Lee una entrada de la lista como rango de direcciones: una red con prefijo o máscara, dos
    /// extremos separados por guion o una dirección sola. Null si no se deja leer.
    /// </summary>
    private static (byte[] Menor, byte[] Mayor)? Leer(string entrada)
    {
        var texto = entrada.Trim();
        int i;
        // '/' is checked before '-', and only at a position past 0. A leading separator therefore
        // makes the entry unreadable instead of giving it an empty side.
        if ((i = texto.IndexOf('/', StringComparison.Ordinal)) > 0)
        {
            return Subred(texto[..i].Trim(), texto[(i + 1)..].Trim());
        }

        if ((i = texto.IndexOf('-', StringComparison.Ordinal)) > 0)
        {
            var primera = Estricta(texto[..i].Trim());
            var segunda = Estricta(texto[(i + 1)..].Trim());
            if (primera is null || segunda is null)
            {
                return null;
            }

            var uno = primera.GetAddressBytes();
            var dos = segunda.GetAddressBytes();
            return uno.Length != dos.Length
                ? null
                : Comparar(uno, dos) <= 0 ? (uno, dos) : (dos, uno);
        }

        return Estricta(texto) is { } única ? (única.GetAddressBytes(), única.GetAddressBytes()) : null;
    }

    /// <summary>
    /// IPAddress.TryParse acepta "1", "1.2", "1.2.3" y otras formas abreviadas, así que la red también
    /// tiene que pasar por Estricta.
    /// </summary>
    private static (byte[] Menor, byte[] Mayor)? Subred(string red, string prefijo)
    {
        if (Estricta(red) is not { } direccion)
        {
            return null;
        }

        // Estricta reduce una IPv6 mapeada a IPv4, y el prefijo de ésa se cuenta sobre 128 bits.
        if (red.Contains(':', StringComparison.Ordinal))
        {
            direccion = IPAddress.Parse(red);
        }

        var bits = direccion.GetAddressBytes().Length * 8;
        int cuantos;
        // NumberStyles.None accepts digits only, so a prefix with a sign or spaces inside it is
        // not a number. It then gets a chance to be read as a dotted mask.
        if (int.TryParse(prefijo, NumberStyles.None, CultureInfo.InvariantCulture, out var dígitos))
        {
            cuantos = dígitos;
        }
        else if (DeLaMascara(prefijo, bits) is { } n)
        {
            cuantos = n;
        }
        else
        {
            return null;
        }

        if (cuantos < 0 || cuantos > bits)
        {
            return null;
        }

        if (direccion.IsIPv4MappedToIPv6)
        {
            if (cuantos < 96)
            {
                return null;
            }

            cuantos -= 96; // el prefijo cuenta sobre 128 bits y la dirección se compara como IPv4
        }

        var inicio = Canonica(direccion).GetAddressBytes();
        var fin = (byte[])inicio.Clone();
        for (var i = 0; i < inicio.Length; i++)
        {
            var mascara = cuantos >= 8 ? 0xFF : cuantos <= 0 ? 0 : (0xFF << (8 - cuantos)) & 0xFF;
            inicio[i] = (byte)(inicio[i] & mascara);
            fin[i] = (byte)(inicio[i] | (~mascara & 0xFF));
            cuantos -= 8;
        }

        return (inicio, fin);
    }

    /// <summary>
    /// Sólo acepta cuatro grupos decimales de una a tres cifras que no pasen de 255, o una IPv6 que
    /// IPAddress entienda.
    /// </summary>
    private static IPAddress? Estricta(string texto)
    {
        if (texto.Contains(':', StringComparison.Ordinal))
        {
            return IPAddress.TryParse(texto, out var v6)
                && v6.AddressFamily == AddressFamily.InterNetworkV6
                ? Canonica(v6) : null;
        }

        var grupos = texto.Split('.');
        // Exactly four groups are required, so "1.2" or "10" are refused here even though
        // IPAddress.TryParse would accept them.
        return grupos.Length == 4
            && grupos.All(p => p.Length is > 0 and <= 3
                && p.All(char.IsAsciiDigit) && int.Parse(p, CultureInfo.InvariantCulture) <= 255)
            ? new IPAddress(grupos.Select(p => byte.Parse(p, CultureInfo.InvariantCulture)).ToArray()) : null;
    }

    private static int? DeLaMascara(string texto, int bits)
    {
        // The mask must have the same family as the network, so an IPv4 mask never applies to an
        // IPv6 network.
        if (Estricta(texto) is not { } m || m.GetAddressBytes().Length * 8 != bits)
        {
            return null;
        }

        var cuantos = 0;
        var completo = false;
        foreach (var octeto in m.GetAddressBytes())
        {
            for (var i = 7; i >= 0; i--)
            {
                var unos = (octeto >> i & 1) == 1;
                if (unos && completo)
                {
                    return null;
                }

                if (unos)
                {
                    cuantos++;
                }
                else
                {
                    completo = true;
                }
            }
        }

        return cuantos;
    }

    /// <summary>
    /// Both arrays must be the same length; every caller checks the lengths before comparing.
    /// </summary>
    private static int Comparar(byte[] a, byte[] b)
    {
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return a[i].CompareTo(b[i]);
            }
        }

        return 0;
    }

    /// <summary>La misma dirección en la forma en que su rango se compara: una sin IPv4 adentro.</summary>
    private static IPAddress Canonica(IPAddress dirección) =>
        dirección.IsIPv4MappedToIPv6 ? dirección.MapToIPv4() : dirección;

    private sealed class Estado
    {
        public DateTimeOffset? BloqueadaHasta;
        public bool FueraDeLaLista;
        public int Total;
        public int Reservadas;
        public DateTimeOffset ReservaHasta;
        /// <summary>
        /// Until Anotar stores a server's rules, the default rules apply.
        /// </summary>
        public ReglasDeBloqueo Reglas = ReglasDeBloqueo.DeFabrica;
        /// <summary>
        /// Start times of the connections still counted against the window, oldest first.
        /// </summary>
        public readonly Queue<DateTimeOffset> Conexiones = new();
        public readonly Dictionary<(string Host, int Puerto, InicioDeTls Inicio), (ServedCertificateObservation Observacion, DateTimeOffset Cuando)> Vistas = new();
    }
}
