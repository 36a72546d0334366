namespace Agent.Installers.Cerberus;

/// <summary>El material en PEM con que se cambia el certificado: certificado, clave privada y cadena.</summary>
public sealed record MaterialDeCerberus(
    string CertificatePem,
    string PrivateKeyPem,
    string ChainPem)
{
    /// <summary>La clave privada no sale en el texto.</summary>
    public override string ToString() =>
        "MaterialDeCerberus { CertificatePem, PrivateKeyPem = (oculta), ChainPem }";
}
