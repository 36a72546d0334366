using System.Text;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;
using Renci.SshNet;

namespace Agent.Installers.Cisco;

/// <summary>
/// Una sesión SSH con el CLI de un Cisco: un shell interactivo en <c>Host:puerto</c>, con la llave de host fijada
/// (<see cref="SshHostKeyVerification"/>). Cada línea se manda sola y se espera a que el equipo vuelva a pedir algo
/// (el prompt, una pregunta, el pegado) antes de la siguiente.
/// </summary>
public sealed class CiscoCliSesion : ITerminalDelImportCisco, IDisposable
{
    /// <summary>El prompt de un modo del CLI: <c>asa&gt;</c>, <c>asa#</c>, <c>router(config-pki-trustpoint)#</c>.</summary>
    private static readonly Regex Prompt = new(@"^[A-Za-z0-9][\w.\-]*(\([\w.\-]+\))?[>#]$", RegexOptions.Compiled);

    /// <summary>Lo que el equipo tarda como mucho en volver a pedir algo tras una línea.</summary>
    private static readonly TimeSpan PlazoPorLinea = TimeSpan.FromSeconds(60);

    /// <summary>El saludo tiene que llegar antes.</summary>
    private static readonly TimeSpan PlazoDelSaludo = TimeSpan.FromSeconds(15);

    /// <summary>El silencio tras el que una respuesta que ya pide algo se da por terminada.</summary>
    private const int Silencio = 300;

    private readonly SshClient _cliente;
    private readonly ShellStream _shell;

    private CiscoCliSesion(SshClient cliente, ShellStream shell)
    {
        _cliente = cliente;
        _shell = shell;
        Saludo = LeerHastaQuePida(PlazoDelSaludo);
    }

    /// <summary>Lo que el equipo mostró al entrar, hasta su primer prompt.</summary>
    public string Saludo { get; }

    /// <summary>
    /// Entra con usuario y contraseña. Una llave de host que no es la fijada corta antes de mandar la contraseña
    /// (<see cref="SshHostKeyMismatchException"/>); una contraseña rechazada llega como la excepción de SSH.NET.
    /// </summary>
    public static CiscoCliSesion Abrir(string host, string usuario, string contrasena, string? huellaDeLaLlave, int puerto)
    {
        var verificacion = new SshHostKeyVerification(host, huellaDeLaLlave!);
        var cliente = new SshClient(new ConnectionInfo(host, puerto, usuario, new PasswordAuthenticationMethod(usuario, contrasena)));
        try
        {
            cliente.HostKeyReceived += (_, e) => e.CanTrust = verificacion.Accept(e.FingerPrintSHA256);
            try
            {
                cliente.Connect();
            }
            catch (Exception e) when (!verificacion.Verified)
            {
                throw new SshHostKeyMismatchException(host, verificacion.Presented, e);
            }
            verificacion.EnsureVerified();
            // Una terminal ancha: el equipo no parte las líneas largas de la salida.
            return new CiscoCliSesion(cliente, cliente.CreateShellStream("vt100", 511, 48, 0, 0, 65536));
        }
        catch
        {
            cliente.Dispose();
            throw;
        }
    }

    /// <summary>Manda un comando que sólo lee y devuelve lo que contestó, sin el eco ni el prompt.</summary>
    public string Ejecutar(string comando) => SinEcoNiPrompt(Mandar(comando), comando);

    /// <summary>
    /// Manda las líneas una a una y devuelve todo lo que contestó. La primera línea de error
    /// (<see cref="CiscoRespuesta.PrimerError"/>) es un <see cref="CiscoComandoRechazadoException"/>.
    /// </summary>
    public string Exigir(params string[] lineas)
    {
        var salida = new StringBuilder();
        foreach (var linea in lineas)
            salida.Append(Mandar(linea));
        return SinRechazo(salida.ToString());
    }

    /// <summary>
    /// Carga una CA: los comandos que abren el <c>authenticate</c>, el PEM pegado con su <c>quit</c>, y el sí a
    /// la pregunta de si acepta el certificado. Vale sólo si el equipo dice que lo aceptó.
    /// </summary>
    public void Autenticar(string[] comandos, string pem)
    {
        var salida = new StringBuilder(Exigir(comandos));
        CiscoPegado.PegarPem(this, pem);
        salida.Append(Responder(LeerHastaQuePida(PlazoPorLinea), _ => "yes"));
        salida.Append(Mandar("end"));
        ExigirQueDigaQueSi(salida.ToString());
    }

    /// <summary>
    /// Importa un PKCS#12: los comandos que abren el import, el Base64 pegado a 64 por línea con su <c>quit</c>
    /// (<see cref="CiscoPegado.Pegar"/>) y, si el equipo pregunta si reemplaza el par de llaves que ya tiene,
    /// <paramref name="reemplazarLlaves"/>. La contraseña del sobre no sale en el error.
    /// </summary>
    public void Importar(string[] comandos, string base64, string passphrase, bool reemplazarLlaves)
    {
        var salida = new StringBuilder();
        try
        {
            salida.Append(Exigir(comandos));
            CiscoPegado.Pegar(this, base64);
            salida.Append(Responder(LeerHastaQuePida(PlazoPorLinea),
                pregunta => pregunta.Contains("replace", StringComparison.OrdinalIgnoreCase) && reemplazarLlaves ? "yes" : "no"));
            salida.Append(Mandar("end"));
            ExigirQueDigaQueSi(salida.ToString());
        }
        catch (CiscoComandoRechazadoException e) when (e.Message.Contains(passphrase, StringComparison.Ordinal))
        {
            throw new CiscoComandoRechazadoException(e.Message.Replace(passphrase, "****", StringComparison.Ordinal));
        }
    }

    /// <summary>Borra un trustpoint: el comando y el sí a la advertencia de que se pierden sus certificados.</summary>
    public void BorrarTrustpoint(string[] comandos)
    {
        var salida = new StringBuilder(Exigir(comandos.SkipLast(1).ToArray()));
        var respuesta = Mandar(comandos[^1]);
        salida.Append(Responder(respuesta, _ => "yes"));
        salida.Append(Mandar("end"));
        // Si preguntó, los % del IOS (Removing an enrolled trustpoint…, Be sure to ask…) son la advertencia del borrado, no un rechazo.
        if (!UltimaLinea(respuesta).Contains("[yes/no]", StringComparison.OrdinalIgnoreCase))
            SinRechazo(salida.ToString());
    }

    /// <summary>
    /// Borra un par de llaves por nombre con un comando por tipo; vale si alguno lo borró, y el rechazo de un tipo
    /// que no tiene ese nombre no cuenta.
    /// </summary>
    public void BorrarLlaves(string[] comandos)
    {
        var rechazos = new List<string>();
        foreach (var linea in comandos)
        {
            var error = CiscoRespuesta.PrimerError(Responder(Mandar(linea), _ => "yes"));
            if (error is not null) rechazos.Add(error);
        }
        Mandar("end");
        // configure terminal no rechaza nada: si rechazaron todos los del borrado, el par no se borró.
        if (rechazos.Count >= comandos.Length - 1)
            throw new CiscoComandoRechazadoException(string.Join(" / ", rechazos));
    }

    // ---- ITerminalDelImportCisco ----

    public void Escribir(string texto)
    {
        _shell.Write(texto);
        _shell.Flush();
    }

    public void EscribirLinea(string linea) => Escribir(linea + "\n");

    public string Leer() => _shell.DataAvailable ? _shell.Read() : "";

    public void Esperar(int ms) => Thread.Sleep(ms);

    public DateTime Ahora => DateTime.UtcNow;

    public void Dispose()
    {
        _shell.Dispose();
        _cliente.Dispose();
    }

    // ---- La lectura ----

    /// <summary>Manda una línea y devuelve lo que el equipo contestó hasta volver a pedir algo.</summary>
    private string Mandar(string linea)
    {
        EscribirLinea(linea);
        return LeerHastaQuePida(PlazoPorLinea);
    }

    /// <summary>
    /// Lee hasta que la última línea pide algo (<see cref="PideAlgo"/>) y el equipo calla <see cref="Silencio"/> ms,
    /// o hasta el plazo: entonces devuelve lo que haya.
    /// </summary>
    private string LeerHastaQuePida(TimeSpan plazo)
    {
        var salida = new StringBuilder();
        var hasta = Ahora + plazo;
        var ultimaLectura = Ahora;
        while (Ahora < hasta)
        {
            var trozo = Leer();
            if (trozo.Length > 0)
            {
                salida.Append(trozo);
                ultimaLectura = Ahora;
                continue;
            }
            if (PideAlgo(salida.ToString()) && (Ahora - ultimaLectura).TotalMilliseconds >= Silencio)
                break;
            if (!_cliente.IsConnected)
                break;
            Esperar(20);
        }
        return salida.ToString();
    }

    /// <summary>La última línea no vacía es un prompt, una pregunta o la espera de un pegado.</summary>
    private static bool PideAlgo(string salida)
    {
        var ultima = UltimaLinea(salida);
        return Prompt.IsMatch(ultima) || ultima.EndsWith(':') || ultima.EndsWith("[confirm]", StringComparison.Ordinal)
            || ultima.Contains("on a line by itself", StringComparison.Ordinal);
    }

    private static string UltimaLinea(string salida)
        => CiscoRespuesta.Limpia(salida).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";

    /// <summary>Mientras la respuesta termine en una pregunta de sí o no, la contesta y sigue leyendo.</summary>
    private string Responder(string salida, Func<string, string> respuesta)
    {
        var todo = new StringBuilder(salida);
        for (var ultima = UltimaLinea(salida); ultima.Contains("[yes/no]", StringComparison.OrdinalIgnoreCase); )
        {
            var mas = Mandar(respuesta(ultima));
            todo.Append(mas);
            ultima = UltimaLinea(mas);
        }
        return todo.ToString();
    }

    private static string SinRechazo(string salida)
        => CiscoRespuesta.PrimerError(salida) is { } error ? throw new CiscoComandoRechazadoException(error) : salida;

    /// <summary>
    /// El <c>authenticate</c> y el import terminan diciendo que se hizo (<c>accepted</c>, <c>successfully</c>); sin
    /// eso, el rechazo es su primera línea de error o, si no tiene, la última que dijo.
    /// </summary>
    private static void ExigirQueDigaQueSi(string salida)
    {
        var limpia = CiscoRespuesta.Limpia(salida);
        if (limpia.Contains("successfully", StringComparison.OrdinalIgnoreCase)
            || limpia.Contains("accepted", StringComparison.OrdinalIgnoreCase))
            return;
        var lineas = limpia.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !Prompt.IsMatch(l)).ToList();
        throw new CiscoComandoRechazadoException(CiscoRespuesta.PrimerError(salida) ?? lineas.LastOrDefault() ?? "sin respuesta");
    }

    /// <summary>La salida sin la línea que repite el comando y sin el prompt final.</summary>
    private static string SinEcoNiPrompt(string salida, string comando)
    {
        var lineas = CiscoRespuesta.Limpia(salida).Split('\n').Select(l => l.TrimEnd()).ToList();
        var eco = lineas.FindIndex(l => l.EndsWith(comando, StringComparison.Ordinal));
        if (eco >= 0) lineas.RemoveRange(0, eco + 1);
        while (lineas.Count > 0 && (lineas[^1].Trim().Length == 0 || Prompt.IsMatch(lineas[^1].Trim())))
            lineas.RemoveAt(lineas.Count - 1);
        return string.Join("\n", lineas);
    }
}
