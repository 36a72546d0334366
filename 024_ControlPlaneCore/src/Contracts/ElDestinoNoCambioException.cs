namespace ControlPlane.Core.Contracts;

/// <summary>
/// Un fallo después del cual el destino quedó como estaba.
/// </summary>
public sealed class ElDestinoNoCambioException(string mensaje) : InvalidOperationException(mensaje)
{
    /// <summary>El código del fallo: el destino no se modificó.</summary>
    public string Published => "target-not-modified";
}

/// <summary>
/// Un fallo cuyo rollback no devolvió el destino a como estaba: quedó con lo nuevo.
/// </summary>
public sealed class ElRollbackDejaElNuevoException : InvalidOperationException
{
    public ElRollbackDejaElNuevoException(TargetOperationFailedException inner)
        : base(inner.Message, inner)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Published reads this field, which the constructor assigns.
    /// </summary>
    private TargetOperationFailedException inner;

    /// <summary>El código del fallo original.</summary>
    public string Published => inner.Published;
}
