using System.Collections.Frozen;

namespace ControlPlane.Core.Security;

/// <summary>
/// Política de fortaleza de las contraseñas de cuenta, en un solo lugar.
///
/// Por largo solo, una contraseña claramente demasiado simple podría
/// pasar: al largo se le suma el chequeo contra las contraseñas más
/// usadas, porque son las primeras que prueba cualquier atacante de
/// fuerza bruta. Es un chequeo local puro, sin red y determinista.
/// </summary>
public static class PasswordStrengthPolicy
{
    /// <summary>El largo mínimo; en un solo lugar.</summary>
    public const int LargoMinimo = 12;

    /// <summary>
    /// El texto de rechazo por corta, el mismo que usa
    /// <see cref="MotivoDeRechazo"/>.
    /// </summary>
    public static string MensajeDeRechazoPorCorta =>
        $"La nueva contraseña debe tener al menos {LargoMinimo} caracteres.";

    /// <summary>
    /// El texto de rechazo por demasiado común: el mismo que usa
    /// <see cref="MotivoDeRechazo"/> cuando rechaza por la lista.
    /// </summary>
    public static string MensajeDeRechazoPorComun =>
        "Esa contraseña está entre las más usadas del mundo: es de " +
        "las primeras que prueba quien ataca una cuenta. Elegí una " +
        "frase larga que puedas recordar — cuatro palabras sueltas " +
        "son mucho más fuertes que una palabra con números al final.";

    /// <summary>
    /// Las contraseñas que se rechazan aunque tengan largo. Sin
    /// mayúsculas — se compara la candidata en minúscula y también sin
    /// los caracteres finales no alfabéticos (el intento clásico de
    /// "password1" o "qwerty123"). Chica a propósito: no es un
    /// diccionario, sólo frena lo más predecible; el largo hace el
    /// resto.
    /// </summary>
    public static readonly FrozenSet<string> ListaNegra =
        FrozenSet.ToFrozenSet<string>(
        [
            // Las universales de las listas de contraseñas más usadas
            "password", "passwort", "passw0rd", "p@ssw0rd", "pass",
            "passcode", "contrasena", "contraseña", "qwerty", "qwertyuiop",
            "qwertz", "azerty", "asdfgh", "asdfghjkl", "zxcvbnm", "qazwsx",
            "zaq12wsx", "1q2w3e4r", "1qaz2wsx", "abc", "abcdef", "abcdefg",
            "abcdefgh", "abcdefghijkl", "admin", "administrator",
            "administrador", "root", "guest", "user", "usuario", "test",
            "testing", "demo", "default", "changeme", "temp", "temporal",
            "letmein", "welcome", "bienvenido", "login", "secret", "secreto",
            "clave", "master", "access", "acceso", "iloveyou", "princess",
            "princesa", "sunshine", "shadow", "dragon", "monkey", "ninja",
            "trustno", "whatever", "freedom", "starwars", "pokemon",
            "superman", "batman", "matrix", "killer", "hunter", "football",
            "baseball", "basketball", "soccer", "hockey", "futbol", "beisbol",
            "michael", "jennifer", "jessica", "jordan", "harley", "ranger",
            "buster", "thomas", "robert", "charlie", "daniel", "andrew",
            "george", "joshua", "matthew", "nicole", "ashley", "amanda",
            "samantha", "taylor", "pepper", "maggie", "merlin", "mustang",
            "corvette", "ferrari", "nascar", "cheese", "cookie", "chocolate",
            "banana", "orange", "purple", "silver", "flower", "guitar",
            "hammer", "summer", "winter", "spring", "autumn", "computer",
            "internet", "samsung", "google", "facebook", "twitter", "instagram",
            "whatsapp", "netflix", "spotify", "amazon", "apple", "hola",
            "holamundo", "holahola", "tequiero", "teamo", "miamor", "mivida",
            "corazon", "estrella", "mariposa", "familia", "amigos", "verano",
            "invierno", "primavera", "otoño", "america", "argentina", "mexico",
            "colombia", "venezuela", "chile", "peru", "espana", "españa",
            "barcelona", "madrid", "santiago", "buenosaires", "valentina",
            "sebastian", "alejandro", "fernando", "francisco", "carolina",
            "guadalupe", "seguridad", "sistema", "empresa", "trabajo",
            "computadora", "telefono",
            // Contextuales de esta plataforma: lo que un atacante prueba
            // sabiendo qué es y para qué sirve.
            "orbit", "orbitcerts", "orbitcert", "orbitcertificado",
            "orbitcertificados", "orbitadmin", "adminorbit", "orbitpassword",
            "cert", "certs", "certificado", "certificados", "certificate",
            "certificates", "ssl", "tls", "pki", "acme", "letsencrypt",
            "consola", "console", "plataforma", "automatizacion", "renovacion",
            "vencimiento",
            // Nombres genéricos de servidores y servicios.
            "server", "servidor", "service", "servicio", "backup", "system",
            // Productos y proveedores conocidos.
            "oracle", "database", "sqlserver", "windows", "linux", "apache",
            "nginx", "tomcat", "haproxy", "netscaler", "azure", "cisco",
            "vmware", "jenkins", "gitlab", "github", "docker", "redis",
            "mongodb", "postgres", "mysql", "kubernetes",
            "123456789012", "1234567890123", "12345678901234",
            "123456789012345", "1234567890123456", "111111111111",
            "000000000000", "123123123123", "121212121212", "112233445566",
            "123456654321", "1qaz2wsx3edc", "qazwsxedcrfv", "1q2w3e4r5t6y",
            "asdfghjklzxc", "zaq1xsw2cde3", "mnbvcxzlkjhg", "qwertyuiopas",
            "passwordpassword", "qwertyqwerty", "adminpassword", "secretsecret",
            "orbitorbit", "orbitorbitorbit", "adminadmin", "claveclave",
        ], StringComparer.Ordinal);

    /// <summary>
    /// El motivo de rechazo de la candidata, o null si pasa la
    /// política. La candidata se recorta de espacios en los bordes
    /// antes de evaluarla.
    /// </summary>
    public static string? MotivoDeRechazo(string candidata)
    {
        // A null candidate becomes empty and is rejected as too short. Trimming happens before the
        // length check, so padding spaces never count.
        var limpia = (candidata ?? "").Trim();
        // Length counts UTF-16 code units, not user-perceived characters.
        if (limpia.Length < LargoMinimo) return MensajeDeRechazoPorCorta;
        // The length check runs first, so list entries shorter than 12 can only match after
        // trailing non-letters are stripped. For example, "password1234" becomes "password".
        if (EsDemasiadoComun(limpia)) return MensajeDeRechazoPorComun;
        return null;
    }

    public static bool EsAceptable(string candidata)
        => MotivoDeRechazo(candidata) is null;

    private static bool EsDemasiadoComun(string limpia)
    {
        // This must stay lowercase because the set compares ordinally and all its entries are
        // lowercase. "PassWord1234" becomes "password1234".
        var minuscula = limpia.ToLowerInvariant();
        if (ListaNegra.Contains(minuscula)) return true;
        // El repetido clásico "Password1", "admin123!": se mira la base
        // sin los caracteres finales que no son letras, si eso deja algo.
        var n = minuscula.Length;
        while (n > 0 && !char.IsLetter(minuscula[n - 1])) n--;
        // n > 0 excludes all-non-letter candidates like "123456789012", which only match exactly.
        // n < Length skips a repeat of the exact lookup. Only trailing characters are stripped:
        // "admin123!4567" reduces to "admin", but "1234admin5678" stays unmatched.
        return n > 0 && n < minuscula.Length &&
            ListaNegra.Contains(minuscula[..n]);
    }
}
