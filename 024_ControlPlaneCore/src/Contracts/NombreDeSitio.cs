namespace ControlPlane.Core.Contracts;

/// <summary>
/// Si un host y un puerto sirven como nombre de un sitio: un nombre DNS concreto (sin comodín: sin
/// nombre concreto no hay a quién llamar) o una IP escrita en su forma canónica, y un puerto de 1 a 65535.
/// </summary>
public static class NombreDeSitio
{
    private const int LargoMaximo = 253;
    private const int LargoDeEtiqueta = 63;

    /// <summary>
    /// Por qué no vale, o <c>null</c> si vale. <paramref name="targetType"/>, si se da, solo nombra el
    /// tipo de destino en el motivo.
    /// </summary>
    public static string? Motivo(string host, int port, string? targetType = null)
    {
        var de = targetType is null ? string.Empty : $" ({targetType})";
        if (port is < 1 or > 65535)
            return $"El puerto {port} no es válido para un sitio{de}: va de 1 a 65535.";

        var nombre = host?.Trim() ?? string.Empty;
        if (nombre.Length == 0)
            return $"El sitio{de} no tiene nombre.";
        if (DireccionIp.Motivo(nombre) is { } ip)
            return ip;
        if (DireccionIp.Canonica(nombre) is not null)
            return null;

        var dns = nombre.TrimEnd('.');
        if (dns.Contains('*', StringComparison.Ordinal))
            return $"«{nombre}» lleva un comodín: un sitio{de} es un nombre concreto.";
        if (dns.Length == 0 || dns.Length > LargoMaximo)
            return $"«{nombre}» no es un nombre DNS válido para un sitio{de}: tiene de 1 a {LargoMaximo} caracteres.";
        foreach (var etiqueta in dns.Split('.'))
        {
            if (etiqueta.Length is 0 or > LargoDeEtiqueta
                || etiqueta.StartsWith('-') || etiqueta.EndsWith('-')
                || !etiqueta.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                return $"«{nombre}» no es un nombre DNS válido para un sitio{de}: cada parte entre puntos lleva de 1 a " +
                       $"{LargoDeEtiqueta} letras, dígitos o guiones, sin guion al principio ni al final.";
        }
        return null;
    }
}
