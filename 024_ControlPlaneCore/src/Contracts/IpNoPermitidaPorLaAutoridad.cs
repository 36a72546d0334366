using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// La IP que la autoridad nombra dentro de una falla, y la traducción de esa IP a la frase que le da sentido
/// al operador. Un lugar solo, para que el aviso y la tabla de cuentas digan lo mismo.
///
/// Los códigos de GlobalSign traen el texto de su propio servidor, y ese texto nombra la IP que la autoridad
/// rechazó. La lista de acceso la administra GlobalSign por cuenta, así que la frase no nombra una lista sola:
/// se lee «la lista de acceso a la API».
/// </summary>
public static class IpNoPermitidaPorLaAutoridad
{
    /// <summary>
    /// El código con el que GlobalSign rechaza una llamada que llega desde una IP que la cuenta no permite;
    /// su texto lleva la dirección detrás, entre paréntesis.
    /// </summary>
    public const string CodigoGlobalSign = "-4201";

    /// <summary>
    /// Los tramos del texto que pueden ser una dirección: dígitos hex, puntos y dos puntos.
    /// </summary>
    private static readonly Regex Candidata = new(
        @"[0-9A-Fa-f:.]{3,45}", RegexOptions.CultureInvariant);

    /// <summary>
    /// La primera dirección que el texto nombra, o null si no nombra ninguna.
    /// </summary>
    public static string IpDelTexto(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return null;

        foreach (Match candidata in Candidata.Matches(texto))
        {
            string campo = candidata.Value.Trim('.', ':');

            // Lo que no lleva puntuación no es una dirección: es el número pelado o un trozo hex.
            if (!campo.Contains('.') && !campo.Contains(':')) continue;

            // TryParse accepts shapes that only look like an address, so an unparsable run is
            // skipped and the search goes on to the next one.
            if (!IPAddress.TryParse(campo, out IPAddress valor)) continue;

            AddressFamily familia = valor.AddressFamily;
            // Only IPv4 and IPv6 are reported. Any other family the parser yields is not something
            // an access list can hold.
            if (familia is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) continue;

            // Una IPv4 se escribe con sus cuatro octetos: TryParse también acepta formas cortas como «10.1».
            if (familia != AddressFamily.InterNetworkV6
                && campo.Count(c => c == '.') != 3) continue;

            // The address is returned in its canonical form, so the same IPv6 written with or
            // without zero compression shows up identically in the notice and the accounts table.
            return valor.ToString();
        }

        // Here the text named no address, and Frase then falls back to its generic wording.
        return null;
    }

    /// <summary>
    /// La frase que se muestra donde antes iba el código y su texto. El código no se pierde: sigue siendo
    /// <see cref="CodigoGlobalSign"/> y el detalle del servidor se muestra aparte.
    /// </summary>
    public static string Frase(string ip) =>
        "GlobalSign no acepta llamadas de API desde la IP " + (ip ?? "de Orbit") + ": hay que agregar las IP de" +
        " Orbit a la lista de acceso a la API de la cuenta de GlobalSign. Las muestra la cuenta en Cuentas de CA.";
}
