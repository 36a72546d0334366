namespace ControlPlane.Core.Contracts;

/// <summary>
/// Abstraction over an issuance backend (Certum cloud, Certum discovered cert, Globalsign 3PKI, …).
/// </summary>
public interface ICertificateAuthority
{
    string Key { get; }
    /// <summary>
    /// Also the default answer of PerformsDcvFor, so a backend that does not override that method
    /// gives this same answer for every issuance context.
    /// </summary>
    bool PerformsDcv { get; }

    /// <summary>
    /// No CSR is taken here; FinalizeAsync carries it later as DER bytes.
    /// </summary>
    Task<Models.CaOrder> CreateOrderAsync(IReadOnlyList<string> dnsNames, Models.CaIssuanceContext context, CancellationToken ct);
    /// <summary>
    /// Challenges are fetched one DNS name at a time, not once per order.
    /// </summary>
    Task<Models.DcvChallenge> GetDns01ChallengeAsync(Models.CaOrder order, string dnsName, CancellationToken ct);
    Task<Models.Http01Challenge> GetHttp01ChallengeAsync(Models.CaOrder order, string dnsName, CancellationToken ct);
    /// <summary>
    /// The challenge type defaults to dns-01, so a caller that fetched an HTTP-01 challenge has to
    /// pass its type explicitly.
    /// </summary>
    Task NotifyChallengeReadyAsync(Models.CaOrder order, string dnsName, CancellationToken ct, string challengeType = "dns-01");
    Task<Models.CaOrderStatus> PollAsync(Models.CaOrder order, CancellationToken ct);
    /// <summary>
    /// The CSR is DER-encoded bytes, while RevokeAsync takes the certificate as PEM text.
    /// </summary>
    Task<Models.IssuedCertificate> FinalizeAsync(Models.CaOrder order, byte[] csrDer, CancellationToken ct);
    /// <summary>
    /// Takes the order reference as a string rather than a CaOrder.
    /// </summary>
    Task RevokeAsync(string certificatePem, string caOrderReference, CancellationToken ct);

    /// <summary>
    /// Autoridad del motor que emite el certificado del modelo. <c>null</c> en quien
    /// no lo dice.
    /// </summary>
    string? Autoridad => null;

    /// <summary>
    /// Si este modelo valida estos nombres (DCV por archivo) o es la autoridad misma la que
    /// comprueba la propiedad. Por defecto, <see cref="PerformsDcv"/>.
    /// </summary>
    bool PerformsDcvFor(Models.CaIssuanceContext context) => PerformsDcv;

    /// <summary>
    /// Si el motor necesita que se le aporte un CSR para la orden. Por defecto, no.
    /// </summary>
    bool NeedsCsrToOrder(Models.CaIssuanceContext context) => false;

    /// <summary>
    /// Si el motor que emite el modelo valida con el archivo que aloja la orden. Por defecto, no.
    /// </summary>
    bool ValidaConElArchivoDeLaOrden(Models.CaIssuanceContext context) => false;

    /// <summary>
    /// Pregunta a la autoridad por la identidad que SABE que baja. <c>null</c> cuando el modelo
    /// no tiene de dónde saberlo.
    /// </summary>
    Task<Models.IdentidadEnLaAutoridad?> MirarLaIdentidadAsync(IReadOnlyList<string> nombres, Models.CaIssuanceContext contexto, CancellationToken ct)
        => Task.FromResult<Models.IdentidadEnLaAutoridad?>(null);

    /// <summary>
    /// El texto a llevarse al portapapeles cuando no hay dónde dejar el archivo directamente.
    /// <c>null</c> en quien tiene dónde llevar el archivo y no necesita ningún texto.
    /// </summary>
    string? MotivoSinArchivo(IReadOnlyList<string> nombres) => null;

    /// <summary>
    /// Estado de la autorización de un nombre en la autoridad. <c>null</c> por defecto.
    /// </summary>
    Task<Models.CaAuthorizationStatus?> GetAuthorizationStatusAsync(Models.CaOrder order, string dnsName, CancellationToken ct)
        => Task.FromResult<Models.CaAuthorizationStatus?>(null);

    /// <summary>
    /// Problema de validación que la autoridad informa para un nombre. <c>null</c> por defecto.
    /// </summary>
    Task<Models.CaValidationProblem?> GetValidationProblemAsync(Models.CaOrder order, string dnsName, CancellationToken ct)
        => Task.FromResult<Models.CaValidationProblem?>(null);

    /// <summary>
    /// Ventana de renovación que sugiere la autoridad para un certificado. <c>null</c> por defecto.
    /// </summary>
    Task<Models.VentanaDeRenovacionSugerida?> GetRenewalWindowAsync(string certificatePem, CancellationToken ct)
        => Task.FromResult<Models.VentanaDeRenovacionSugerida?>(null);

    /// <summary>
    /// Reciclar una orden que ya no se va a usar. Devuelve un valor, no una excepción.
    /// </summary>
    Task<Models.CancelacionDeLaOrden> CancelOrderAsync(Models.CaOrder order, CancellationToken ct)
        => Task.FromResult(Models.CancelacionDeLaOrden.NadaQueCancelar);
}
