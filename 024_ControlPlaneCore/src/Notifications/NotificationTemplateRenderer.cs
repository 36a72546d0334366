/*
 * Checks notification templates against a fixed token list and length limits, then fills them from
 * a model. Render runs Validate first and throws NotificationTemplateException with its error, so
 * ReplaceTokens can index the value dictionary without a missing-key check. After substitution it
 * checks again, because values can add line breaks or length that the template did not have. Token
 * checks and replacement share one generated regex.
 */
namespace ControlPlane.Core.Notifications;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Valida y rellena las plantillas de las notificaciones: solo admite los
/// tokens <c>{{nombre}}</c> de <see cref="AllowedTokens"/> y acota las longitudes.
/// </summary>
public sealed partial class NotificationTemplateRenderer
{
    /// <summary>
    /// Template limits apply to the raw text with its tokens; rendered limits apply after
    /// substitution, with the body allowed twice the template size.
    /// </summary>
    public const int MaxSubjectTemplateLength = 300;
    public const int MaxBodyTemplateLength = 8000;
    public const int MaxRenderedSubjectLength = 300;
    public const int MaxRenderedBodyLength = 16000;

    public static IReadOnlyList<string> AllowedTokens { get; } =
        ["title", "detail", "severity", "type", "entityType", "entityId", "createdAtUtc"];

    /// <summary>
    /// The comparison is ordinal, so token names are case-sensitive and {{Title}} is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedTokenSet = new(AllowedTokens, StringComparer.Ordinal);

    /// <summary>
    /// Returns the first failure in order: empty subject, empty body, lengths, subject line breaks,
    /// then subject tokens before body tokens.
    /// </summary>
    public NotificationTemplateValidation Validate(string subjectTemplate, string bodyTemplate)
    {
        if (string.IsNullOrWhiteSpace(subjectTemplate))
            return NotificationTemplateValidation.Invalid("El asunto de la plantilla es requerido.");

        if (string.IsNullOrWhiteSpace(bodyTemplate))
            return NotificationTemplateValidation.Invalid("El cuerpo de la plantilla es requerido.");

        if (subjectTemplate.Length > MaxSubjectTemplateLength)
            return NotificationTemplateValidation.Invalid($"El asunto no puede superar {MaxSubjectTemplateLength} caracteres.");

        if (bodyTemplate.Length > MaxBodyTemplateLength)
            return NotificationTemplateValidation.Invalid($"El cuerpo no puede superar {MaxBodyTemplateLength} caracteres.");

        if (subjectTemplate.Contains('\r') || subjectTemplate.Contains('\n'))
            return NotificationTemplateValidation.Invalid("El asunto no puede contener saltos de línea.");

        var errorDelAsunto = ValidateTokens(subjectTemplate);
        if (errorDelAsunto is not null)
            return NotificationTemplateValidation.Invalid(errorDelAsunto);

        var errorDelCuerpo = ValidateTokens(bodyTemplate);
        if (errorDelCuerpo is not null)
            return NotificationTemplateValidation.Invalid(errorDelCuerpo);

        return NotificationTemplateValidation.Valid;
    }

    public RenderedNotification Render(string subjectTemplate, string bodyTemplate, NotificationTemplateModel model)
    {
        var validacion = Validate(subjectTemplate, bodyTemplate);
        if (!validacion.IsValid)
            throw new NotificationTemplateException(validacion.Error);

        // Null optional fields render as empty text; createdAtUtc is relabelled as UTC without
        // shifting its clock value, then written in the invariant round-trip "O" format.
        var valores = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["title"] = model.Title,
            ["detail"] = model.Detail ?? string.Empty,
            ["severity"] = model.Severity,
            ["type"] = model.Type,
            ["entityType"] = model.EntityType ?? string.Empty,
            ["entityId"] = model.EntityId ?? string.Empty,
            ["createdAtUtc"] = DateTime.SpecifyKind(model.CreatedAtUtc, DateTimeKind.Utc)
                .ToString("O", CultureInfo.InvariantCulture)
        };

        var asunto = ReplaceTokens(subjectTemplate, valores);
        var cuerpo = ReplaceTokens(bodyTemplate, valores);

        // Un valor puede traer saltos de línea aunque la plantilla no los tenga.
        if (asunto.Contains('\r') || asunto.Contains('\n'))
            throw new NotificationTemplateException("El asunto renderizado contiene saltos de línea.");

        if (asunto.Length > MaxRenderedSubjectLength)
            throw new NotificationTemplateException($"El asunto renderizado supera {MaxRenderedSubjectLength} caracteres.");

        if (cuerpo.Length > MaxRenderedBodyLength)
            throw new NotificationTemplateException($"El cuerpo renderizado supera {MaxRenderedBodyLength} caracteres.");

        return new RenderedNotification(asunto, cuerpo);
    }

    /// <summary>
    /// Returns the first token outside the allowed set, then strips every well-formed token and
    /// flags any leftover "{{" or "}}"; for example "{{ title }" keeps its "{{" and fails as
    /// malformed.
    /// </summary>
    private static string? ValidateTokens(string template)
    {
        foreach (Match match in TokenRegex().Matches(template))
        {
            var token = match.Groups[1].Value;
            if (!AllowedTokenSet.Contains(token))
                return "El token '{{" + token + "}}' no está permitido.";
        }

        // Lo que queda con llaves dobles tras quitar los tokens válidos está mal formado.
        var resto = TokenRegex().Replace(template, string.Empty);
        if (!resto.Contains("{{", StringComparison.Ordinal) && !resto.Contains("}}", StringComparison.Ordinal))
            return null;

        return "La plantilla contiene un token incompleto o mal formado.";
    }

    /// <summary>
    /// Copies the text between matches and each token's value in order; since the regex allows
    /// whitespace inside the braces, "{{ title }}" and "{{title}}" both become the title.
    /// </summary>
    private static string ReplaceTokens(string template, IReadOnlyDictionary<string, string> values)
    {
        var resultado = new StringBuilder(template.Length);
        var posicion = 0;

        foreach (Match match in TokenRegex().Matches(template))
        {
            resultado.Append(template, posicion, match.Index - posicion);
            resultado.Append(values[match.Groups[1].Value]);
            posicion = match.Index + match.Length;
        }

        // Appends whatever follows the last match, or the whole template when there is none.
        resultado.Append(template, posicion, template.Length - posicion);
        return resultado.ToString();
    }

    /// <summary>
    /// Names start with an ASCII letter followed by letters or digits, so {{entity_id}} never
    /// matches and is reported as malformed.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*([A-Za-z][A-Za-z0-9]*)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();
}
