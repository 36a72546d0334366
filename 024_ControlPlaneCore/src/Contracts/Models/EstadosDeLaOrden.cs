namespace ControlPlane.Core.Contracts.Models;

/// <summary>El estado de una orden en la autoridad (los de una orden ACME, RFC 8555 §7.1.6).</summary>
public enum CaOrderStatus
{
    Pending,
    Ready,
    Processing,
    Valid,
    Invalid,
}

/// <summary>El estado de la autorización de un nombre en la autoridad (RFC 8555 §7.1.6).</summary>
public enum CaAuthorizationStatus
{
    Pending,
    Valid,
    Invalid,
    Deactivated,
    Expired,
    Revoked,
}

/// <summary>Qué pasó al reciclar una orden que ya no se va a usar.</summary>
public enum CancelacionDeLaOrden
{
    /// <summary>La autoridad no tenía nada que cancelar (o no sabe cancelar).</summary>
    NadaQueCancelar,
    Cancelada,
    /// <summary>La autoridad no la canceló; la orden vence sola.</summary>
    NoSeCancelo,
}

/// <summary>Dónde se originó el fallo de una validación.</summary>
public enum OrigenDelFallo
{
    /// <summary>La autoridad rechazó o no pudo comprobar.</summary>
    LaAutoridad,
    /// <summary>El TXT del desafío no se vio en el DNS.</summary>
    ElDns,
    /// <summary>El archivo del desafío no se sirvió por HTTP.</summary>
    ElServidorWeb,
}

/// <summary>Quién publica el TXT del desafío.</summary>
public enum PublicacionDelTxt
{
    /// <summary>Lo publica Orbit con el proveedor de DNS de la zona.</summary>
    Automatica,
    /// <summary>Lo publica el operador, guiado con <see cref="TxtDeLaOrden.NombreGuiado"/>.</summary>
    Guiada,
}
