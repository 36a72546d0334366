namespace ControlPlane.Core.Contracts;

/// <summary>
/// Las referencias que el vault del agente devuelve al guardar un secreto sin nombre
/// (<see cref="ISecretStore.StoreAsync"/>): el prefijo y un identificador aleatorio de 32 dígitos
/// hexadecimales en minúsculas (<c>Guid.ToString("N")</c>).
/// </summary>
public static class ReferenciaDelVault
{
    /// <summary>El prefijo de una referencia aleatoria; un nombre nunca empieza así.</summary>
    public const string Prefijo = "vault:";

    private const int LargoDelId = 32;

    /// <summary>
    /// Si es una referencia aleatoria bien formada: la que se puede olvidar por referencia. Un nombre,
    /// o cualquier otra cosa, no.
    /// </summary>
    public static bool EsAleatoria(string? referencia)
        => referencia is not null
           && referencia.StartsWith(Prefijo, StringComparison.Ordinal)
           && referencia.Length == Prefijo.Length + LargoDelId
           && referencia.AsSpan(Prefijo.Length).ToString().All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
