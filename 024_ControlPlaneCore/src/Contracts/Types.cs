/*
 * Plain data records for stored certificates and authoritative CNAME lookups, plus the exception a
 * certificate authority call raises. The exception keeps the raw problem type and detail as given,
 * and derives from them on each read a short Code, only for recognised shapes, and a Detail
 * cleaned for display.
 */
using System.Text.RegularExpressions;

namespace ControlPlane.Core.Contracts;

public sealed record CertificadoEnElAlmacen(
    string Id,
    string Nombre,
    IReadOnlyList<string> Dominios,
    DateTimeOffset? VenceEl,
    string Estado,
    bool? EnUso);

/// <summary>
/// Target and TtlSeconds are set only by Observado; the two shared instances carry nulls for both.
/// </summary>
public sealed record CnameAutoritativo(
    RespuestaDelAutoritativo Estado,
    string? Target,
    int? TtlSeconds)
{
    public static readonly CnameAutoritativo NoHay =
        new(RespuestaDelAutoritativo.NoHay, null, null);

    public static readonly CnameAutoritativo NadieContesto =
        new(RespuestaDelAutoritativo.NadieContesto, null, null);

    public static CnameAutoritativo Observado(string target, int ttlSeconds) =>
        new(RespuestaDelAutoritativo.Observado, target, ttlSeconds);
}

/// <summary>
/// Thrown when the CA rejects a request or cannot be reached.
/// </summary>
public sealed class CertificateAuthorityRejectedException : Exception
{
    public const string CodeTimeout = "CA_TIMEOUT";
    public const string CodeHttpError = "CA_HTTP_ERROR";
    public const string CodeOrderCancelled = "CA_ORDER_CANCELLED";

    /// <summary>
    /// Group 1 is the name after the ACME error prefix, so "urn:ietf:params:acme:error:rateLimited"
    /// gives "rateLimited".
    /// </summary>
    private static readonly Regex AcmeProblemUrn =
        new(@"^urn:ietf:params:acme:error:([a-z][a-zA-Z0-9]{2,63})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex GccErrorCode =
        new(@"^-?[0-9]{1,6}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A reference that is not 1 to 64 characters starting with a letter or digit becomes null
    /// instead of throwing.
    /// </summary>
    private static readonly Regex ReferenceShape =
        new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{0,63}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private const int DetailMaxLength = 200;

    public CertificateAuthorityRejectedException(string message, string? problemType, string? problemDetail, Exception? inner = null, string? reference = null)
        : base(message, inner)
    {
        Reference = reference != null && ReferenceShape.IsMatch(reference) ? reference : null;
        ProblemType = problemType;
        ProblemDetail = problemDetail;
    }

    public string? Reference { get; }

    /// <summary>
    /// Also true when Code is null; only the timeout and HTTP error codes count as not rejected.
    /// </summary>
    public bool IsActualRejection => Code is not (CodeTimeout or CodeHttpError);

    public string? ProblemType { get; }

    public string? ProblemDetail { get; }

    public string? Code
    {
        get
        {
            var type = ProblemType;
            if (type is null)
                return null;

            var match = AcmeProblemUrn.Match(type);
            if (match.Success)
                return match.Groups[1].Value;

            if (GccErrorCode.IsMatch(type))
                return type;

            // Anything else gives null, so "-42" comes back as is but free text never does.
            return type is CodeTimeout or CodeHttpError or CodeOrderCancelled ? type : null;
        }
    }

    public string? Detail
    {
        get
        {
            if (ProblemDetail is null)
                return null;

            // Control characters are removed before trimming; an all-whitespace detail ends as
            // null, and longer text is cut to 200 characters.
            var clean = string.Concat(ProblemDetail.Where(c => !char.IsControl(c))).Trim();
            if (clean.Length == 0)
                return null;

            return clean.Length > DetailMaxLength ? clean.Substring(0, DetailMaxLength) : clean;
        }
    }
}
