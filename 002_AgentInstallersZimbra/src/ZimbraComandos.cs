namespace Agent.Installers.Zimbra;

using ControlPlane.Core.Security;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Los comandos que mandamos al servidor de Zimbra, dichos en un solo lugar.
///
/// Ellos reciben un .crt y un .key en PEM y la cadena aparte, así que esto es mucho más sencillo que el de Exchange: aquí no hay paquete PFX, ni
/// contraseña, ni nada que se quede sin borrar.
/// </summary>
/// <remarks>
/// El orden de uso:
/// 
///   1) zmcertmgr verifycrt comm &lt;key&gt; &lt;crt&gt; &lt;cadena&gt;   → comprueba
///   2) ponemos la llave privada en su lugar (modo 0640)            → deploycrt no recibe la llave
///   3) zmcertmgr deploycrt comm &lt;crt&gt; &lt;cadena&gt;               → deja el certificado en su lugar y guarda una copia del anterior
/// 
/// Los tres corren como el usuario «zimbra», porque el producto lo exige. Si corren como root, lo que dejan queda de root y el servicio
/// no lo puede leer.
/// </remarks>
public static class ZimbraComandos
{
    /// <summary>En Linux la instalación es siempre esta carpeta; no hay otra dónde buscar.</summary>
    public const string RaizPorOmision = "/opt/zimbra";

    /// <summary>El usuario dueño del servidor de Zimbra, como el que corremos sus comandos.</summary>
    public const string UsuarioDeZimbra = "zimbra";

    /// <summary>Cómo queda la llave: 0640.
    /// No 0600, así el grupo también puede leerla; no 0644, que dejaría que cualquier usuario del servidor la lea.</summary>
    public const string ModoDeLaClave = "640";

    /// <summary>Nombre con el que queda la cadena en el área de trabajo.</summary>
    public const string NombreDeLaCadena = "commercial_ca.crt";

    /// <summary>Nombre con el que queda el certificado de hoja en el área de trabajo.</summary>
    public const string NombreDelCertificado = "commercial.crt";

    /// <summary>
    /// El tope, en segundos, de una pregunta a la administración o de una orden corta de preparación.
    ///
    /// Es mucho menor que el de un paso: una pregunta que se cuelga se corta pronto en vez de dejar al agente esperando.
    /// </summary>
    public const int TopeDeUnaPregunta = 120;

    /// <summary>
    /// El tope, en segundos, de un paso que corre la utilidad.
    ///
    /// Poniéndole un tope a cada comando, el que de verdad se cuelga avisa con su exit code
    /// (124 o 137) en vez de quedarse mudo.
    /// </summary>
    public const int TopeDeUnPaso = 1200;

    /// <summary>
    /// El tope de averiguar como quién estamos conectados.
    ///
    /// Chico a propósito: corre antes del primer paso y no depende de ninguna preparación (puede que el servicio ni exista), así que si no
    /// contesta es que de verdad no hay comandos, y se dice de una vez en vez de esperar 20 minutos.
    /// </summary>
    public const int TopeDeLaCuenta = 15;

    /// <summary>
    /// The real ZimbraHome the operator saved, or /opt/zimbra.
    ///
    /// The vault can hold null even after the UI prefilled /opt/zimbra.
    /// Normalized here so SSH runs the same binary the operator inspected.
    /// </summary>
    public static string Raiz(string configurada) =>
        string.IsNullOrWhiteSpace(configurada) ? RaizPorOmision : configurada.Trim().TrimEnd('/');

    /// <summary>La utilidad del servidor, que verifica y pone el certificado. A partir de la raíz de su instalación.</summary>
    public static string Utilidad(string raiz) => raiz + "/bin/zmcertmgr";

    /// <summary>Dónde deja el producto la llave privada del comercial. Siempre es esta misma ruta: el producto no ofrece otra.</summary>
    public static string RutaDeLaClave(string raiz) => raiz + "/ssl/zimbra/commercial/commercial.key";

    /// <summary>Dónde lo dejamos en el servidor de Zimbra.</summary>
    public static string AreaDeTrabajo(string nombreDelSitio)
    {
        // Every character that is not an ASCII letter or digit becomes '-', so a site name with
        // spaces, slashes or quotes can never add a path segment or break the shell words built
        // from this path; "mail.example/x" gives "/tmp/orbit-zimbra-mail-example-x".
        var limpio = new string(nombreDelSitio.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray());
        return $"/tmp/orbit-zimbra-{limpio}";
    }

    /// <summary>
    /// The area comes from AreaDeTrabajo and has no spaces or quotes, which is why these paths are
    /// placed in commands without Comillas.
    /// </summary>
    public static string RutaDelCertificado(string area) => area + "/" + NombreDelCertificado;

    public static string RutaDeLaCadena(string area) => area + "/" + NombreDeLaCadena;

    /// <summary>Dónde queda la llave ya con el nombre que la utilidad exige.</summary>
    public static string RutaDeLaClaveEnTransito(string area) => area + "/commercial.key";

    /// <summary>
    /// La cadena partida en sus certificados PEM, uno tras otro y terminada en salto de línea; vacía si no trae ninguno.
    /// </summary>
    public static string MaterialDeLaCadena(string cadenaPem)
    {
        // Returns an empty string rather than a lone "\n" when no PEM certificate is found, so the
        // caller can tell a missing chain from one that exists. With two certificates the result
        // is "A\nB\n".
        var partes = PemDeCertificados.Partir(cadenaPem);
        return partes.Count == 0 ? string.Empty : string.Join("\n", partes) + "\n";
    }

    /// <summary>
    /// Exit code 0 only if the file exists and is executable for the account running the test; it
    /// is meant to be checked before any step touches the server.
    /// </summary>
    public static string ExisteLaUtilidad(string raiz) => "test -x " + Utilidad(raiz);

    /// <summary>
    /// El servidor o los servidores del sitio, de los que la administración publica.
    /// </summary>
    public static string ListarServidores() => "zmprov -l gas";

    /// <summary>Cuántos servidores contestó la administración; al menos uno.</summary>
    public static int CuantosServidores(string salida)
        => string.IsNullOrWhiteSpace(salida)
            ? 1
            : Math.Max(1, salida.Split('\n').Count(l => l.Trim().Length > 0 && !l.Trim().StartsWith("zmprov", StringComparison.Ordinal)));

    // === los comandos que corremos como el usuario de Zimbra ===

    /// <summary>
    /// Crea el área de trabajo (modo 0700) como el usuario de Zimbra.
    ///
    /// Si no entramos como él, antes vuelve a crear vacía la carpeta de carga por la que le entregamos los archivos.
    /// </summary>
    public static string PrepararArea(string area, CuentaDeZimbra cuenta)
        => cuenta == CuentaDeZimbra.Zimbra
            ? $"install -d -m 700 {area}"
            // Borramos antes de crear: puede quedar de una corrida que se abortó.
            : $"rm -rf -- {AreaDeCarga(area)} && mkdir -m 700 -- {AreaDeCarga(area)} " +
              "&& " + ComoZimbra($"install -d -m 700 {area}", cuenta, TopeDeUnaPregunta);

    /// <summary>
    /// Le pasa al usuario de Zimbra un archivo que subimos nosotros y que él no puede tomar por su lado.
    ///
    /// Él lo escribe con umask 077 leyéndolo de la entrada, y el origen se borra con shred después.
    /// </summary>
    public static string EntregarAZimbra(string origen, string destino, CuentaDeZimbra cuenta)
        => ComoZimbra("umask 077; cat > " + destino, cuenta, TopeDeUnaPregunta, origen) +
           $"; rc=$?; shred -u -- {Comillas(origen)} 2>/dev/null || rm -f -- {Comillas(origen)}; exit $rc";

    /// <summary>
    /// Pone la llave donde la utilidad la va a buscar, con su nombre y modo 0640.
    /// </summary>
    public static string InstalarLaClave(string area, string raiz)
        => $"install -m {ModoDeLaClave} {RutaDeLaClaveEnTransito(area)} {RutaDeLaClave(raiz)}";

    /// <summary>Comprueba que el certificado y su llave son el de este comercial y que los tres forman una cadena. No cambia nada.</summary>
    public static string Verificar(string area, string raiz)
        =>
            $"{Utilidad(raiz)} verifycrt comm {RutaDeLaClaveEnTransito(area)} {RutaDelCertificado(area)} {RutaDeLaCadena(area)}";

    /// <summary>Lo pone: lo deja en su lugar y hace una copia del que había.</summary>
    public static string Desplegar(string area, string raiz) => $"{Utilidad(raiz)} deploycrt comm {RutaDelCertificado(area)} {RutaDeLaCadena(area)}";

    /// <summary>
    /// Manda a reiniciar los servicios después de poner el certificado, para que empiecen a usarlo
    /// sin tener que entrar a reiniciar nada a mano.
    ///
    /// Por zmcontrol porque reinicia todo el servidor en el orden que el producto exige; no se toca uno a uno.
    /// </summary>
    public static string Reiniciar() => "zmcontrol restart";

    /// <summary>
    /// Dónde se dejan los archivos de la capa de dominio, separados de los del interno para que nada se pise.
    ///
    /// Por estación, no fijo: dos corridas a la vez (otra estación, o la misma tras un reinicio) no se comen los archivos de la otra.
    /// </summary>
    public static string AreaDelDominio(string estacion, string dominio)
        => AreaDeTrabajo(estacion + "-" + dominio + "-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(estacion + "\n" + dominio.ToLowerInvariant()))
        )[..8].ToLowerInvariant());

    /// <summary>La utilidad de certificados por dominio, bajo libexec.</summary>
    public static string Domaincertmgr(string raiz) => raiz + "/libexec/zmdomaincertmgr";

    /// <summary>
    /// Same check as ExisteLaUtilidad, for the per-domain tool under libexec.
    /// </summary>
    public static string ExisteDomaincertmgr(string raiz) => "test -x " + Domaincertmgr(raiz);

    /// <summary>
    /// Pregunta los nombres virtuales (zimbraVirtualHostName) de un dominio.
    /// </summary>
    public static string NombresVirtualesDelDominio(string dominio) => "zmprov -l gd " + Comillas(dominio) + " zimbraVirtualHostName";

    /// <summary>Si el servidor resuelve qué debe presentar por nombre: sin esto, el certificado que se pone es el interno para todos.</summary>
    public static string SniDelProxy() => "zmprov -l gcf zimbraReverseProxySNIEnabled";

    /// <summary>
    /// Encendido o apagado, según lo que la administración dice.
    ///
    /// No se asume que el valor por omisión es sí: si la pregunta no contesta, se lee como apagado.
    /// </summary>
    public static bool SniEncendido(string salida)
        => (salida ?? string.Empty).Split('\n')
            .Any(l => l.Trim().Equals("zimbraReverseProxySNIEnabled: TRUE", StringComparison.OrdinalIgnoreCase));

    /// <summary>Dónde dejamos el paquete del dominio que se le da a la utilidad.</summary>
    public static string RutaDelPaquete(string area) => area + "/dominio.bundle";

    /// <summary>
    /// Guarda el certificado del dominio: el paquete y la llave en tránsito.
    /// </summary>
    public static string GuardarDelDominio(string area, string raiz, string dominio)
        => $"{Domaincertmgr(raiz)} savecrt {Comillas(dominio)} {RutaDelPaquete(area)} {RutaDeLaClaveEnTransito(area)}";

    /// <summary>Despliega los certificados guardados por dominio.</summary>
    public static string DesplegarLosDeDominio(string raiz) => Domaincertmgr(raiz) + " deploycrts";

    /// <summary>El proxy es el que atiende el HTTPS que ven los clientes: sin reiniciarlo el certificado nuevo no se ve.</summary>
    public static string ReiniciarElProxy(string raiz) => raiz + "/bin/zmproxyctl restart";

    /// <summary>
    /// The first zmprov lists every domain; sed turns each one into "gd &lt;domain&gt;
    /// zimbraVirtualHostName", and a second zmprov reads those lines from stdin. Its output has the
    /// "# name &lt;domain&gt;" headers that NombresVirtualesPorDominio splits on.
    /// </summary>
    public static string ListarNombresVirtuales()
        =>
            "zmprov -l gad | sed -e 's/^/gd /' -e 's/$/ zimbraVirtualHostName/' | zmprov -l";

    /// <summary>La versión del servidor. Se lee sin depender de binarios con ruta fija.</summary>
    public static string Version() => "zmcontrol -v";

    /// <summary>
    /// Los nombres virtuales agrupados por dominio, leídos de la salida de <see cref="ListarNombresVirtuales"/>.
    ///
    /// Se agrupan, en vez de quedarse el último: la lista de cada dominio es la de sus nombres y no mezcla la de los otros.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> NombresVirtualesPorDominio(string salida)
    {
        // Domain keys are case-insensitive, so "Example.com" and "example.com" headers fill the
        // same list instead of making two entries.
        var porDominio = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? actual = null;

        // A null input gives an empty dictionary. Lines that come before the first "# name "
        // header are ignored because actual is still null.
        foreach (var cruda in (salida ?? string.Empty).Split('\n'))
        {
            var linea = cruda.Trim();
            // The header is matched case-sensitively and the attribute case-insensitively. A
            // repeated header for the same domain keeps adding to the list it already has.
            if (linea.StartsWith(CabeceraDelDominio, StringComparison.Ordinal))
            {
                actual = NombresDe(porDominio, linea[CabeceraDelDominio.Length..].Trim());
            }
            else if (actual is not null && linea.StartsWith(PorNombreVirtual, StringComparison.OrdinalIgnoreCase))
            {
                var nombre = linea[PorNombreVirtual.Length..].Trim();
                // An attribute with no value, such as "zimbraVirtualHostName:" alone, is skipped
                // so the list never holds empty names.
                if (nombre.Length > 0) actual.Add(nombre);
            }
        }

        // The copy keeps the case-insensitive comparer, so callers can look up a domain in any
        // case.
        return porDominio.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>La lista de un dominio, nueva la primera vez que aparece.</summary>
    private static List<string> NombresDe(Dictionary<string, List<string>> porDominio, string dominio)
    {
        // The collection expression creates a new List<string>, which is stored and returned in
        // the same step.
        if (!porDominio.TryGetValue(dominio, out var nombres)) porDominio[dominio] = nombres = [];
        return nombres;
    }

    /// <summary>El nombre público que el servidor anuncia.</summary>
    public static string NombrePublicoDelServicio() => "zmprov -l gcf zimbraPublicServiceHostname";

    /// <summary>El nombre de la máquina: el de respaldo cuando el del servicio no se lee.</summary>
    public static string NombreDelServidor() => "zmhostname";

    /// <summary>
    /// Public service names come first, then at most the first non-empty line from zmhostname.
    /// Empty entries and case-insensitive duplicates are removed, in that order; if both outputs
    /// are empty the result is an empty list.
    /// </summary>
    public static IReadOnlyList<string> NombresDelServidor(string salidaDelPublico, string salidaDelHostname)
    {
        var delPublico = (salidaDelPublico ?? string.Empty)
            .Split('\n').Select(l => l.Trim())
            .Where(l => l.StartsWith("zimbraPublicServiceHostname:", StringComparison.OrdinalIgnoreCase))
            .Select(l => l["zimbraPublicServiceHostname:".Length..].Trim());

        var delHostname = (salidaDelHostname ?? string.Empty)
            .Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0).Take(1);

        // Distinct keeps the first occurrence, so the public name stays ahead of the hostname when
        // they differ only in case.
        return delPublico.Concat(delHostname)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>La cabecera con la que zmprov gd separa cada dominio de los nombres que le siguen.</summary>
    private const string CabeceraDelDominio = "# name ";

    /// <summary>El atributo que lleva los nombres virtuales del dominio.</summary>
    private const string PorNombreVirtual = "zimbraVirtualHostName:";

    /// <summary>Borra el área: cada archivo con shred y después la carpeta entera.</summary>
    public static string BorradoSeguro(string area)
        => "find " + area + " -type f -exec shred -u {} + 2>/dev/null; rm -rf " + area;

    /// <summary>Si este exit code es el de un «timeout» que se cortó (124) o uno que no pudo frenarlo (137, SIGKILL).</summary>
    public static bool AgotoElTope(int salida) => salida is 124 or 137;

    /// <summary>Con quién estamos conectados. Único chequeo que no depende del servicio ni de la preparación: si esto falla, nada lo haría.</summary>
    public static string QuienSoy() => $"timeout {TopeDeLaCuenta} id -un </dev/null";

    /// <summary>
    /// Si la cuenta conectada puede bajar al usuario de Zimbra con sudo sin contraseña.
    /// </summary>
    public static string PuedeBajarConSudo() => $"timeout {TopeDeLaCuenta} sudo -n -u {UsuarioDeZimbra} true </dev/null";

    /// <summary>Lee el nombre tal como la cuenta nos mostró.</summary>
    public static CuentaDeZimbra? CuentaDe(string? usuario) => usuario?.Trim() switch
    {
        UsuarioDeZimbra => CuentaDeZimbra.Zimbra,
        "root" => CuentaDeZimbra.Root,
        _ => null,
    };

    /// <summary>La carpeta hermana del área por la que subimos lo que después se le entrega al usuario de Zimbra.</summary>
    public static string AreaDeCarga(string area) => area + "-carga";

    /// <summary>
    /// La misma orden, por el camino que la cuenta conectada pueda tomar: directa si ya es la de Zimbra, con «su» si es root,
    /// o bajando con sudo sin contraseña.
    ///
    /// Corre en un shell de login para que cargue el perfil de Zimbra y vea zmprov, zmhostname y la utilidad donde la instalación los dejó.
    /// El tope corta la orden que se cuelgue.
    /// </summary>
    public static string ComoZimbra(string comando, CuentaDeZimbra cuenta, int tope, string? entrada = null)
    {
        // The whole command is quoted once so that bash -lc, su -c or sudo receives it as a single
        // argument; pipes and ';' inside it run as Zimbra, not as the connected account.
        var ordenAComillas = Comillas(comando);
        var camino = cuenta switch
        {
            CuentaDeZimbra.Zimbra => "/bin/bash -lc " + ordenAComillas,
            CuentaDeZimbra.Root => "su - zimbra -c " + ordenAComillas,
            _ => "sudo -n -H -u zimbra /bin/bash -lc " + ordenAComillas,
        };
        // timeout -k 5 sends SIGTERM after tope seconds and SIGKILL five seconds later, which
        // gives exit 124 or 137 for AgotoElTope. Stdin is either /dev/null, so a prompt cannot
        // hang, or the quoted file whose contents are fed to the command.
        return $"timeout -k 5 {tope} {camino} " + (entrada is null ? "</dev/null" : "< " + Comillas(entrada));
    }

    /// <summary>
    /// This is POSIX single quoting: each ' becomes '\'' (close the quote, add an escaped quote,
    /// reopen). For example, a'b becomes 'a'\''b'.
    /// </summary>
    private static string Comillas(string texto) => "'" + texto.Replace("'", @"'\''", StringComparison.Ordinal) + "'";

    /// <summary>La primera línea que pinta a error, para llevarla al mensaje de por qué no se pudo.</summary>
    public static string? PrimerError(string salida)
    {
        // Empty output counts as an error with its own message. A null return means output was
        // present but no line matched any error pattern.
        if (string.IsNullOrWhiteSpace(salida)) return "la utilidad no contestó nada.";

        foreach (var l in salida.Split('\n'))
        {
            var t = l.Trim();
            if (t.Length == 0) continue;

            // Only the first matching line is returned. Lines are compared after trimming and
            // ignoring case, so "Error:" also matches "ERROR".
            if (t.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("does not match", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("unable to", StringComparison.OrdinalIgnoreCase) ||
                t.Contains("invalid", StringComparison.OrdinalIgnoreCase))
                return t;
        }

        // Null does not mean the step succeeded; the caller still has to look at the exit code.
        return null;
    }
}
