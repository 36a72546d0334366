namespace ControlPlane.Core.Security;

/// <summary>
/// La cadena de un certificado ya ordenada desde la emisora de la hoja hacia arriba: las intermedias en
/// PEM y, aparte, la raíz si se conoce. Cada tipo de destino decide si la manda con raíz o sin ella.
/// </summary>
public sealed record CadenaArmada(IReadOnlyList<string> Intermedias, string? Raiz)
{
    /// <summary>Las intermedias en orden, y la raíz al final si se pide y la hay.</summary>
    public string Pem(bool conRaiz)
    {
        var partes = conRaiz && Raiz is not null ? Intermedias.Append(Raiz) : Intermedias;
        return string.Concat(partes.Select(p => p.Trim() + "\n"));
    }
}
