using ControlPlane.Core.Contracts;

namespace Agent.Installers.SqlServer;

public sealed record SqlServerInstancia(string InstanceRegistryKey, string ServiceName);

/// <summary>
/// Descubrimiento de las instancias de SQL Server de un servidor, y elección de UNA.
/// </summary>
/// <remarks>
/// <para>
/// La lectura es la del propio producto de SQL Server y no una suposición:
/// <c>HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL</c> guarda una entrada por cada
/// instancia, con el sufijo de id de instancia (<c>MSSQL17.MSSQLSERVER</c>, <c>MSSQL17.SQLEXPRESS</c>…) como
/// VALOR y el nombre de la instancia como NOMBRE.
/// </para>
/// <para>
/// El servicio de Windows de la instancia no se copia del registro: la instancia predeterminada
/// <c>MSSQLSERVER</c> corre como el servicio <c>MSSQLSERVER</c>, y cualquier otra como
/// <c>MSSQL$&lt;INSTANCIA&gt;</c>.
/// </para>
/// </remarks>
public static class SqlServerDescubrimiento
{
    /// <summary>Contador de instancias declaradas; va primero.</summary>
    public const string MarcaCuenta = "ORBIT-SQL-CUENTA=";

    public const string MarcaInstancia = "ORBIT-SQL-INSTANCIA=";

    private const string Separador = "|";

    private const string InstanciaPorOmision = "MSSQLSERVER";

    private const string PrefijoDeServicio = "MSSQL$";

    private const string ClaveInstanceNames =
        @"HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    private const string Script =
        "$ErrorActionPreference = 'Stop'\r\n" +
        "$__k = 'HKLM:\\SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL'\r\n" +
        "$__p = Get-ItemProperty -LiteralPath $__k -ErrorAction SilentlyContinue\r\n" +
        "$__i = @( if ($__p) { $__p.PSObject.Properties | Where-Object { $_.Name -notlike 'PS*' } } )\r\n" +
        "'ORBIT-SQL-CUENTA=' + $__i.Count\r\n" +
        "$__i | ForEach-Object { $__n = $_.Name; $__s = $( if ($__n -eq 'MSSQLSERVER') { 'MSSQLSERVER' } else { 'MSSQL$' + $__n } ); 'ORBIT-SQL-INSTANCIA=' + $__n + '|' + $_.Value + '|' + $__s + '|' + [bool](Get-Service -Name $__s -ErrorAction SilentlyContinue) }";

    /// <summary>
    /// Resuelve la instancia. Con un id declarado, el servicio de Windows se CALCULA del nombre de instancia
    /// que contiene ese id; sin él, las instancias se descubren en el servidor administrado (sin las
    /// propiedades de proveedor que añade PowerShell) y se elige una.
    /// </summary>
    public static async Task<SqlServerInstancia> ResolverAsync(
        IRemoteExecutor executor, string? nombreDeInstancia, string? idDeclarado, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(idDeclarado))
        {
            // Con un id declarado no se consulta el servidor.
            var id = idDeclarado.Trim();
            // The id is not checked against the server here; a well-formed but absent id only
            // fails later, when its service is used.
            return new SqlServerInstancia(id, ServicioDe(NombreDelId(id)));
        }

        // The script output is trusted only through its marked lines, so banner text from the
        // remote host is ignored.
        var descubiertas = Interpretar((await executor.RunAsync(Script, ct)).StandardOutput);
        return Elegir(descubiertas, nombreDeInstancia);
    }

    /// <summary>
    /// El servicio de Windows de una instancia de SQL Server sale de su NOMBRE, no del registro.
    /// La predeterminada es <c>MSSQLSERVER</c>; cualquier otra, <c>MSSQL${NOMBRE}</c>.
    /// </summary>
    private static string ServicioDe(string nombreDeInstancia)
    {
        // The comparison ignores case, so 'mssqlserver' maps to the default service 'MSSQLSERVER',
        // while 'sqlexpress' gives 'MSSQL$sqlexpress'.
        return string.Equals(nombreDeInstancia, InstanciaPorOmision, StringComparison.OrdinalIgnoreCase)
            ? InstanciaPorOmision
            : PrefijoDeServicio + nombreDeInstancia;
    }

    /// <summary>
    /// El nombre de la instancia es lo que sigue al primer punto del id: <c>MSSQL17.SQLEXPRESS</c> da
    /// <c>SQLEXPRESS</c>. Un id sin esa forma se rechaza en vez de adivinarlo: de él sale también el servicio,
    /// y un id a medias apuntaría a un servicio inexistente.
    /// </summary>
    private static string NombreDelId(string id)
    {
        var punto = id.IndexOf('.');
        // Rejects a dot at the start or the end: '.SQLEXPRESS' and 'MSSQL17.' both throw, as does
        // an id with no dot.
        if (punto <= 0 || punto >= id.Length - 1)
        {
            throw new InvalidOperationException(
                $"El id de instancia declarado para este destino SQL Server —'{id}'— no tiene la forma " +
                $"'MSSQL<versión>.<INSTANCIA>', por ejemplo 'MSSQL17.MSSQLSERVER'. De ese id sale también el " +
                $"nombre del servicio de Windows que hay que reiniciar, así que un id a medias apuntaría a un " +
                $"servicio inexistente. Dejalo vacío para que el producto lo descubra solo.");
        }

        // Only the first dot splits, so 'MSSQL17.A.B' gives the name 'A.B'.
        return id[(punto + 1)..];
    }

    private sealed record Descubierta(string Nombre, string Id, string Servicio, bool ServicioExiste);

    private static IReadOnlyList<Descubierta> Interpretar(string salida)
    {
        int? declaradas = null;
        var instancias = new List<Descubierta>();

        foreach (var linea in salida.Split('\n'))
        {
            var recortada = linea.Trim();
            if (recortada.StartsWith(MarcaCuenta, StringComparison.Ordinal)
                && int.TryParse(recortada[MarcaCuenta.Length..], out var cuenta))
            {
                declaradas = cuenta;
            }
            else if (recortada.StartsWith(MarcaInstancia, StringComparison.Ordinal))
            {
                var campos = recortada[MarcaInstancia.Length..].Split(Separador);
                // Exactly four fields are required. A name or id containing '|' splits into more,
                // is skipped, and then trips the count check below.
                if (campos.Length == 4
                    && campos[0].Length > 0 && campos[1].Length > 0 && campos[2].Length > 0)
                {
                    instancias.Add(new Descubierta(
                        campos[0], campos[1], campos[2],
                        string.Equals(campos[3], "True", StringComparison.OrdinalIgnoreCase)));
                }
            }
        }

        // Un marcador ausente no se confunde con registro vacío.
        if (declaradas != declaradas.GetValueOrDefault() || declaradas is not null && declaradas != instancias.Count)
        {
            throw new InvalidOperationException(
                "El servidor administrado no contestó el descubrimiento de instancias de SQL Server: la " +
                "respuesta llegó incompleta o sin las líneas marcadas que el script escribe (declaradas=" +
                $"{declaradas?.ToString() ?? "sin marca"}, legibles={instancias.Count}). No se toma por «este " +
                $"servidor no tiene SQL»: esa respuesta también viene marcada, y la salida de un host puede " +
                $"venir contaminada por un banner.");
        }

        return instancias;
    }

    /// <summary>
    /// Con UNA instancia descubierta es obvio; con varias, cuál es «la del destino» lo tiene que decidir el
    /// operador. Por eso, sin instancia declarada y con varias en el servidor, NO se elige.
    /// </summary>
    private static SqlServerInstancia Elegir(IReadOnlyList<Descubierta> descubiertas, string? nombreDeInstancia)
    {
        var pedida = nombreDeInstancia?.Trim();
        // With no requested name every discovered instance is a candidate. With a name the match
        // ignores case, and the list can end up empty.
        IReadOnlyList<Descubierta> candidatas = string.IsNullOrEmpty(pedida)
            ? descubiertas
            : descubiertas.Where(d => string.Equals(d.Nombre, pedida, StringComparison.OrdinalIgnoreCase)).ToList();

        // Zero and several candidates are both refused; the message lists everything discovered,
        // not just the candidates.
        if (candidatas.Count != 1)
        {
            throw new InvalidOperationException(NoSePuedeElegir(descubiertas, pedida));
        }

        var instancia = candidatas[0];

        // Figurar en el registro no basta: una instancia con bits instalados pero servicio quitado NO aguanta un
        // reinicio, así que el despliegue se rechaza antes de cambiar nada.
        if (!instancia.ServicioExiste)
        {
            throw new InvalidOperationException(
                $"La instancia '{instancia.Nombre}' de SQL Server figura en el registro de este servidor con el id " +
                $"'{instancia.Id}', pero su servicio de Windows —'{instancia.Servicio}'— no existe en la caja. Sin ese " +
                $"servicio no hay forma de que la instancia tome un certificado nuevo.");
        }

        // The returned service name is the one the script computed and checked on the server.
        return new SqlServerInstancia(instancia.Id, instancia.Servicio);
    }

    /// <summary>
    /// The wording depends only on whether a name was requested, not on how many instances were
    /// found.
    /// </summary>
    private static string NoSePuedeElegir(IReadOnlyList<Descubierta> descubiertas, string? pedida)
    {
        var listado = descubiertas.Count == 0
            ? "ninguna"
            : string.Join(" · ", descubiertas.Select(d => $"{d.Nombre} ({d.Id})"));

        if (!string.IsNullOrEmpty(pedida))
        {
            return
                $"Este servidor no tiene ninguna instancia de SQL Server llamada '{pedida}'. Las que sí tiene: " +
                $"{listado}. Corregí el nombre de instancia del destino, o fijá su id de registro en las opciones " +
                $"avanzadas.";
        }

        return
            $"Este servidor no tiene UNA sola instancia de SQL Server, así que el destino tiene que decir cuál. " +
            $"Instancias declaradas en {ClaveInstanceNames}: {listado}. Escribí el nombre de la instancia en el " +
            $"destino, o fijá su id de registro en las opciones avanzadas.";
    }
}
