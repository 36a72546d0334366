namespace ControlPlane.Core.Contracts;

/// <summary>Lo que contestó el servidor autoritativo de la zona a la consulta de un CNAME.</summary>
public enum RespuestaDelAutoritativo
{
    /// <summary>Contestó que no hay registro.</summary>
    NoHay,
    /// <summary>Ningún autoritativo contestó.</summary>
    NadieContesto,
    /// <summary>Contestó con el registro.</summary>
    Observado,
}
