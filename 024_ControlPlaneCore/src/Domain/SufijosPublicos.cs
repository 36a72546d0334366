using System.Globalization;

namespace ControlPlane.Core.Domain;

/// <summary>
/// La Public Suffix List (https://publicsuffix.org), leída del archivo que instala el paquete
/// <c>publicsuffix</c> de Debian. Se carga una vez, en la primera consulta.
/// </summary>
public static class SufijosPublicos
{
    /// <summary>Dónde deja la lista el paquete <c>publicsuffix</c>.</summary>
    public const string Archivo = "/usr/share/publicsuffix/public_suffix_list.dat";

    private static readonly Lazy<Reglas> Lista = new(() => Leer(Archivo));

    /// <summary>
    /// El dominio registrable del nombre: su sufijo público más la etiqueta de delante
    /// (<c>a.b.example.co.uk</c> → <c>example.co.uk</c>). Es lo más corto que alguien puede tener
    /// para sí, así que una autorización no puede quedar por encima. Si el nombre ya es un sufijo
    /// público, no hay dominio registrable y se devuelve el nombre entero.
    /// </summary>
    /// <param name="nombre">Un nombre DNS, en minúsculas y sin punto final.</param>
    /// <param name="sufijo">El sufijo público tal cual (<c>co.uk</c>).</param>
    public static string SufijoPublico(string nombre, out string sufijo)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nombre);
        var etiquetas = nombre.Trim().TrimEnd('.').ToLowerInvariant().Split('.');
        var reglas = Lista.Value;
        // Sin ninguna regla que case vale la regla «*»: el sufijo es la última etiqueta.
        var largo = 1;
        for (var i = 0; i < etiquetas.Length; i++)
        {
            var cola = string.Join('.', etiquetas[i..]);
            // Una excepción («!www.ck») deja como sufijo lo que sigue a su primera etiqueta y gana
            // a cualquier otra regla.
            if (reglas.Excepciones.Contains(cola)) { largo = etiquetas.Length - i - 1; break; }
            var comodin = i + 1 < etiquetas.Length ? "*." + string.Join('.', etiquetas[(i + 1)..]) : null;
            // Las colas se prueban de la más larga a la más corta: la primera que casa es la
            // regla más larga, que es la que manda.
            if (reglas.Normales.Contains(cola) || (comodin is not null && reglas.Normales.Contains(comodin)))
            { largo = etiquetas.Length - i; break; }
        }
        sufijo = string.Join('.', etiquetas[^largo..]);
        return largo < etiquetas.Length ? string.Join('.', etiquetas[^(largo + 1)..]) : sufijo;
    }

    private sealed record Reglas(HashSet<string> Normales, HashSet<string> Excepciones);

    private static Reglas Leer(string archivo)
    {
        if (!File.Exists(archivo))
            throw new FileNotFoundException(
                $"Falta la Public Suffix List en '{archivo}' (paquete publicsuffix de Debian). Sin ella no se " +
                "puede saber dónde empieza un dominio registrable, y no se autoriza nada por encima de uno.", archivo);
        var idn = new IdnMapping();
        var normales = new HashSet<string>(StringComparer.Ordinal);
        var excepciones = new HashSet<string>(StringComparer.Ordinal);
        foreach (var linea in File.ReadLines(archivo))
        {
            // Cada regla es la primera palabra de su línea; los comentarios empiezan con «//».
            var regla = linea.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (regla is null || regla.StartsWith("//", StringComparison.Ordinal)) continue;
            var excepcion = regla.StartsWith('!');
            if (excepcion) regla = regla[1..];
            // Los nombres que se comparan van en ASCII (punycode), así que las reglas también.
            var ascii = string.Join('.', regla.Split('.').Select(e => e == "*" ? e : idn.GetAscii(e))).ToLowerInvariant();
            (excepcion ? excepciones : normales).Add(ascii);
        }
        return new Reglas(normales, excepciones);
    }
}
