using System.Globalization;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Cisco;

/// <summary>
/// Denominación y alcance en el aparato de lo que Orbit importa en uno, con el mismo criterio en
/// los aparatos Cisco.
/// </summary>
/// <remarks>
/// El trustpoint se toma del destino o se deriva del nombre del sitio: <c>orbit-&lt;sitio-saneado&gt;</c>.
/// Los trustpoints de Orbit forman un par (<c>orbit-foo</c> y <c>orbit-foo-b</c>): el certificado
/// nuevo entra en el que no sirve, y el que sirve queda como está.
/// </remarks>
public static class CiscoDestino
{
    /// <summary>El prefijo de los trustpoints que nombra Orbit.</summary>
    public const string Prefijo = "orbit-";

    /// <summary>El sufijo del otro trustpoint del par.</summary>
    private const string SufijoDelPar = "-b";

    /// <summary>
    /// El trustpoint que el destino indica, sin espacios alrededor; <c>null</c> si no indica ninguno.
    /// Un nombre de más de 128 caracteres se rechaza.
    /// </summary>
    public static string? Trustpoint(string? nombre, string producto)
    {
        // An empty or blank name means no explicit trustpoint; the caller then derives one from
        // the site.
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return null;
        }

        var recortado = nombre.Trim();
        if (recortado.Length > 128)
        {
            throw new TargetOperationFailedException(
                "cisco-trustpoint-missing",
                $"El nombre del trustpoint tiene {recortado.Length} caracteres y el aparato admite 128. "
                + "Corregí el nombre en el destino y reintentá. No se tocó nada.");
        }

        return recortado;
    }

    /// <summary>
    /// El trustpoint derivado del nombre del sitio: <c>orbit-</c> y el sitio con todo lo que no sea
    /// letra o dígito cambiado por guiones, acotado a 128 caracteres.
    /// </summary>
    public static string NombreDerivado(string sitio)
    {
        // Any character that is not a letter or digit becomes '-', and leading and trailing
        // hyphens are removed. For example, "Main St." gives "Main-St", which yields
        // "orbit-Main-St".
        var saneado = new string(sitio.Select(static c => char.IsLetterOrDigit(c) ? c : '-').ToArray())
            .Trim('-');
        if (saneado.Length == 0)
        {
            // A site with no letters or digits still produces a valid name, "orbit-sitio".
            saneado = "sitio";
        }

        var nombre = Prefijo + saneado;
        // The name is cut to 128 characters, so two long sites that differ only after the cut get
        // the same trustpoint.
        return nombre.Length > 128 ? nombre[..128] : nombre;
    }

    /// <summary>Si el trustpoint lleva el prefijo de Orbit.</summary>
    public static bool EsDeOrbit(string trustpoint)
    {
        return trustpoint.StartsWith(Prefijo, StringComparison.Ordinal);
    }

    /// <summary>
    /// El otro del par: sin el sufijo si lo tiene, y con el sufijo si no.
    /// </summary>
    public static string ElOtroDelPar(string trustpoint)
    {
        // "orbit-foo-b" gives "orbit-foo", and "orbit-foo" gives "orbit-foo-b". Any name ending in
        // "-b" counts as the second half.
        return trustpoint.EndsWith(SufijoDelPar, StringComparison.Ordinal)
            ? trustpoint[..^SufijoDelPar.Length]
            : trustpoint + SufijoDelPar;
    }

    /// <summary>La CA número <paramref name="n"/> (empezando en uno, del leaf hacia afuera) de un
    /// trustpoint.</summary>
    public static string NombreDeLaCa(string trustpoint, int n)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(n, 1);
        // A name without the prefix gets it, so every CA name starts with "orbit-".
        var raiz = EsDeOrbit(trustpoint) ? trustpoint : Prefijo + trustpoint;
        var sufijo = $"-c{n}";
        // El tope acota el nombre entero: una raíz llena se achica sola para que el nivel quepa.
        return (raiz.Length + sufijo.Length <= 128 ? raiz : raiz[..(128 - sufijo.Length)]) + sufijo;
    }

    /// <summary>
    /// Las CAs de <paramref name="trustpoint"/> que aparecen en <paramref name="trustpoints"/>,
    /// ordenadas por nivel desde el leaf y sin repetir.
    /// </summary>
    public static IReadOnlyList<string> CasDe(
        IEnumerable<string> trustpoints,
        string trustpoint)
    {
        var vistas = new List<(int Nivel, string Nombre)>();
        foreach (var nombre in trustpoints)
        {
            // The level is the text after the last "-c", parsed as plain digits only. For example,
            // "orbit-foo-c2" gives level 2.
            var a = nombre.LastIndexOf("-c", StringComparison.Ordinal);
            if (a >= 0
                && int.TryParse(
                    nombre.AsSpan(a + 2),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var nivel)
                && nivel >= 1
                && string.Equals(
                    NombreDeLaCa(trustpoint, nivel),
                    nombre,
                    StringComparison.Ordinal))
            {
                vistas.Add((nivel, nombre));
            }
        }

        // Ordering happens before Distinct, so a name listed twice keeps its first position by
        // level.
        return vistas.OrderBy(static x => x.Nivel)
            .Select(static x => x.Nombre)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// El trustpoint tiene par y lo que está en servicio no es ninguno de los dos, así que hay que
    /// mirar en el aparato cuál de los dos tiene el certificado servido.
    /// </summary>
    public static bool HayQueMirarElPar(string elegido, string enServicio)
    {
        // True only when the chosen trustpoint has a pair and the service is bound to neither
        // half. In that case the device must be queried before calling DelPar.
        return TienePar(elegido)
            && !string.Equals(enServicio, elegido, StringComparison.Ordinal)
            && !string.Equals(enServicio, ElOtroDelPar(elegido), StringComparison.Ordinal);
    }

    /// <summary>
    /// Solo los nuestros entran al par, el nombre del otro tiene que entrar en el tope y las CAs de
    /// los dos no pueden llamarse igual.
    /// </summary>
    public static bool TienePar(string trustpoint)
    {
        var otro = ElOtroDelPar(trustpoint);
        // Truncation at 128 can give both halves the same CA names. Such a trustpoint is treated
        // as unpaired, because importing into one would overwrite the other's CAs.
        return EsDeOrbit(trustpoint)
            && otro.Length <= 128
            && !LosDeCaChocan(trustpoint, otro);
    }

    /// <summary>Cuántos niveles de CA se comparan al buscar choques entre los dos del par.</summary>
    private const int MaximoDeCas = 99;

    /// <summary>
    /// Si algún nivel de CA de uno se llama igual que el mismo nivel del otro.
    /// </summary>
    private static bool LosDeCaChocan(string uno, string otro)
    {
        // Only levels 1 to 99 are compared. A collision at a deeper level is not detected.
        for (var n = 1; n <= MaximoDeCas; n++)
        {
            if (string.Equals(NombreDeLaCa(uno, n), NombreDeLaCa(otro, n), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Lo que el aparato dice de los dos trustpoints del par.</summary>
    /// <param name="ConLoServido">El de los dos que tiene el certificado servido; <c>null</c> si no se sabe.</param>
    public sealed record ElParEnElAparato(
        bool ExisteElElegido,
        bool ExisteElOtro,
        string? ConLoServido);

    /// <summary>
    /// El trustpoint en que se importa y el que queda como está (<c>null</c> si no hay otro).
    /// <list type="bullet">
    ///   <item><description>
    /// Sin par, se importa en el elegido.
    ///   </description></item>
    ///   <item><description>
    /// Si uno de los dos está en servicio, se importa en el otro y el que sirve se conserva.
    ///   </description></item>
    ///   <item><description>
    /// Si ninguno está en servicio, decide lo que dice el aparato: el que no existe, o el que no
    /// tiene el certificado servido.
    ///   </description></item>
    ///   <item><description>
    /// Si existen los dos y no se sabe cuál sirve, el acto se para sin tocar nada y se avisa.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static (string Elegido, string? Perdedor) DelPar(
        string elegido,
        string enServicio,
        ElParEnElAparato? enElAparato,
        string producto,
        string servicio)
    {
        var otro = ElOtroDelPar(elegido);
        if (!TienePar(elegido))
        {
            return (elegido, null);
        }

        // The chosen trustpoint is serving, so the new certificate goes into its pair and the
        // serving one stays untouched.
        if (string.Equals(enServicio, elegido, StringComparison.Ordinal))
        {
            return (otro, elegido);
        }

        if (string.Equals(enServicio, otro, StringComparison.Ordinal))
        {
            return (elegido, otro);
        }

        // Reached only when neither trustpoint of the pair is in service, so the device state must
        // be supplied here. A null state throws instead of guessing a slot.
        ArgumentNullException.ThrowIfNull(enElAparato);
        var (existeElElegido, existeElOtro, conLoServido) = enElAparato;
        if (!existeElElegido)
        {
            // The chosen trustpoint does not exist yet, so the import goes there. The other one is
            // reported for keeping only if it exists.
            return (elegido, existeElOtro ? otro : null);
        }

        if (!existeElOtro)
        {
            // Both are out of service and only the chosen one exists, so the import goes into the
            // missing one and the existing one is kept.
            return (otro, elegido);
        }

        if (string.Equals(conLoServido, elegido, StringComparison.Ordinal))
        {
            return (otro, elegido);
        }

        if (string.Equals(conLoServido, otro, StringComparison.Ordinal))
        {
            return (elegido, otro);
        }

        // Both exist and neither or both hold the served fingerprint. Importing into either could
        // leave the old certificate in service, so this stops before any change.
        throw new TargetOperationFailedException(
            "cisco-served-trustpoint-unknown",
            $"El {producto} tiene los dos trustpoints de Orbit de este destino ('{elegido}' y "
            + $"'{otro}') y ninguno está atado a {servicio}, y Orbit no pudo saber cuál de los dos "
            + "tiene el certificado que se sirve hoy. El aparato puede seguir sirviendo el "
            + "certificado de un trustpoint que no está atado, así que importar en ése dejaría el "
            + "certificado viejo en servicio. Borrá a mano el que no esté en servicio (o los dos, si "
            + "no sirven nada) y reintentá. No se tocó nada.");
    }

    /// <summary>
    /// Cuál de los dos trustpoints tiene entre sus huellas la servida; <c>null</c> si no hay huella
    /// servida o si la tienen ninguno o los dos.
    /// </summary>
    public static string? ConLoServido(
        string servida,
        string uno,
        IReadOnlyCollection<string> huellasDeUno,
        string otro,
        IReadOnlyCollection<string> huellasDeOtro)
    {
        if (string.IsNullOrEmpty(servida))
        {
            return null;
        }

        // Uno y sólo uno: los dos no desambiguan nada.
        var enUno = huellasDeUno.Contains(servida, StringComparer.OrdinalIgnoreCase);
        var enOtro = huellasDeOtro.Contains(servida, StringComparer.OrdinalIgnoreCase);
        // The result is null when the fingerprint is in both or in neither. Comparison ignores
        // case because fingerprints may differ only in hex letter case.
        return enUno == enOtro ? null : enUno ? uno : otro;
    }

    /// <summary>
    /// El puerto SSH indicado; 22 si falta o no es un puerto válido.
    /// </summary>
    public static int PuertoSsh(string? puerto)
    {
        // Null, non-numeric text, 0 and values above 65535 all fall back to 22.
        return int.TryParse(puerto, out var p) && p is > 0 and <= 65535 ? p : 22;
    }

    /// <summary>
    /// El certificado que Orbit importa tiene que respetar el tope de 2048 bits que estos aparatos
    /// le ponen a una llave RSA al importar.
    /// </summary>
    /// <remarks>
    /// Se corta antes de abrir sesión, con el motivo y la acción. Una llave que no es RSA no tiene
    /// ese tope y pasa.
    /// </remarks>
    public static void ExigirQueLaClaveQuepa(string certificadoPem, string producto)
    {
        var bits = CiscoPkcs12.BitsRsaDe(certificadoPem);
        // A null result means the key is not RSA, which has no limit here. Exactly 2048 bits still
        // passes.
        if (bits is null or <= 2048)
        {
            return;
        }

        throw new TargetOperationFailedException(
            "cisco-key-too-large",
            $"El certificado tiene una llave RSA de {bits} bits y un {producto} admite hasta "
            + "2048 al importar. Cambiá la política de llaves de este "
            + "certificado a RSA 2048 —o a una curva elíptica, que no "
            + "tiene este tope— y volvé a emitir. No se abrió sesión contra el aparato.");
    }

    /// <summary>
    /// Tiempo total que se le da al acto entero contra el aparato.
    /// </summary>
    public static readonly TimeSpan Presupuesto = TimeSpan.FromSeconds(180);
}
