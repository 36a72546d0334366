using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Installers.Cisco;

/// <summary>
/// La cadena de la hoja tal como la reparte un Cisco: la CA emisora viaja dentro del PKCS#12 con la hoja,
/// y las intermedias de más arriba van cada una a su trustpoint de CA (<see cref="CiscoDestino.NombreDeLaCa"/>).
/// </summary>
/// <param name="Emisora">La CA que firmó la hoja, en PEM; vacía si la cadena no la trae.</param>
/// <param name="DeArriba">Las intermedias por encima de la emisora, en PEM, de la hoja hacia afuera, sin la raíz.</param>
public sealed record CiscoCadena(string Emisora, IReadOnlyList<string> DeArriba)
{
    /// <summary>
    /// Sube desde la hoja por la cadena: cada eslabón es el que nombra como sujeto al emisor del anterior y cuya
    /// llave verifica su firma. Sólo entran los que se sirven en <paramref name="ahora"/> (ni la hoja repetida, ni
    /// las raíces, ni los vencidos: <see cref="ArmadorDeCadena.EslabonesQueSeSirven"/>).
    /// </summary>
    public static CiscoCadena De(string certificadoPem, string? cadenaPem, DateTimeOffset ahora)
    {
        var candidatos = ArmadorDeCadena.EslabonesQueSeSirven(certificadoPem, cadenaPem, ahora)
            .Select(der => X509CertificateLoader.LoadCertificate(der)).ToList();
        try
        {
            var subida = new List<X509Certificate2>();
            var hijo = X509Certificate2.CreateFromPem(certificadoPem);
            using (hijo)
            {
                var actual = hijo;
                while (candidatos.FirstOrDefault(c => !subida.Contains(c)
                           && ArmadorDeCadena.MismoNombre(actual.IssuerName, c.SubjectName)
                           && ArmadorDeCadena.FirmaVerifica(actual, c)) is { } padre)
                {
                    subida.Add(padre);
                    actual = padre;
                }
            }

            var pems = subida.Select(c => c.ExportCertificatePem()).ToList();
            return pems.Count == 0 ? new CiscoCadena("", []) : new CiscoCadena(pems[0], pems.Skip(1).ToList());
        }
        finally
        {
            foreach (var c in candidatos) c.Dispose();
        }
    }
}
