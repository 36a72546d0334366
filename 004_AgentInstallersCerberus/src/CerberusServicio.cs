namespace Agent.Installers.Cerberus;

/// <summary>
/// Un servicio de Windows tal y como se lee en la Estación Cerberus: su nombre,
/// su estado y la cuenta con la que corre.
/// </summary>
public sealed record CerberusServicio(string? Nombre, string? Estado, string? Cuenta)
{
    /// <summary>Si el servicio está en marcha.</summary>
    public bool Corriendo => string.Equals(Estado, "Running", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// La cuenta con la que se lee: la del servicio, y de sistema nada.
    /// LocalSystem y NT AUTHORITY\SYSTEM no cuentan.
    /// </summary>
    public string? CuentaQueLee =>
        string.IsNullOrEmpty(Cuenta) ||
        Cuenta.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
        Cuenta.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
            ? null
            : Cuenta;
}
