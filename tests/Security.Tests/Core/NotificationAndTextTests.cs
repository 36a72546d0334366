/*
 * Tests three text helpers against crafted inputs: the notification template renderer, the
 * password strength policy and TXT record rdata encoding. Each test checks exact output strings, a
 * validity result or the exception thrown, and no state is shared between tests.
 */
using ControlPlane.Core.Notifications;
using ControlPlane.Core.Security;
using ControlPlane.Core.Services;

namespace Security.Tests.Core;

public sealed class NotificationAndTextTests
{
    [Fact]
    public void Renderer_fills_allowed_tokens_once_and_rejects_unknown_malformed_or_header_breaking_templates()
    {
        var renderer = new NotificationTemplateRenderer();
        var model = new NotificationTemplateModel("Renovado {{detail}}", "vence pronto", "warning", "certificate.renewed",
            "certificate", "42", new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Unspecified));

        // "{{ severity }}" renders although it has spaces inside the braces, so padding around a
        // token name is allowed, while the space inside "{{ti tle}}" below makes a template
        // invalid.
        var rendered = renderer.Render("[{{ severity }}] {{title}}", "{{detail}} #{{entityId}} {{createdAtUtc}}", model);
        // A value holding a token stays literal; the date is written as UTC round-trip.
        Assert.Equal("[warning] Renovado {{detail}}", rendered.Subject);
        Assert.Equal("vence pronto #42 2026-03-01T12:00:00.0000000Z", rendered.Body);

        // An unknown token makes Render throw, and the message quotes that token as written.
        var unknown = Assert.Throws<NotificationTemplateException>(() => renderer.Render("{{password}}", "x", model));
        Assert.Contains("{{password}}", unknown.Message);
        Assert.False(renderer.Validate("ok", "{{ti tle}}").IsValid);
        // Validate rejects a subject template that itself contains a line break.
        Assert.False(renderer.Validate("a\nBcc: x", "body").IsValid);
        // A value can carry a line break into the subject even when the template has none.
        Assert.Throws<NotificationTemplateException>(() => renderer.Render("{{title}}", "b", model with { Title = "a\r\nBcc: x" }));
        // A 301-character detail value is refused when rendering, not when validating the
        // template.
        Assert.Throws<NotificationTemplateException>(() => renderer.Render("{{detail}}", "b", model with { Detail = new string('x', 301) }));
    }

    [Fact]
    public void Passwords_need_twelve_trimmed_characters_and_no_common_base_with_trailing_digits()
    {
        // The input has 17 characters but only 11 after trimming, so it fails the 12-character
        // rule.
        Assert.Equal(PasswordStrengthPolicy.MensajeDeRechazoPorCorta, PasswordStrengthPolicy.MotivoDeRechazo("   abcdefghijk   "));
        // Twelve characters pass the length rule; once the trailing "1234" is stripped, the
        // remaining base counts as common.
        Assert.Equal(PasswordStrengthPolicy.MensajeDeRechazoPorComun, PasswordStrengthPolicy.MotivoDeRechazo("PassWord1234"));
        // Stripping the trailing digits leaves nothing, and this is reported as common rather than
        // short.
        Assert.Equal(PasswordStrengthPolicy.MensajeDeRechazoPorComun, PasswordStrengthPolicy.MotivoDeRechazo("123456789012"));
        // Only trailing non-letters are stripped.
        Assert.True(PasswordStrengthPolicy.EsAceptable("1234admin5678"));
        // Spaces inside a passphrase are kept and counted, giving 24 characters.
        Assert.True(PasswordStrengthPolicy.EsAceptable("caballo correcto bateria"));
    }

    [Fact]
    public void Txt_rdata_splits_at_255_escapes_quotes_and_joins_back()
    {
        // 598 letters plus a quote and a backslash make 600 characters, split before escaping into
        // 255 + 255 + 90.
        var value = new string('a', 598) + "\"\\";
        Assert.Equal([255, 255, 90], TxtRdata.Split(value).Select(p => p.Length));

        var rdata = TxtRdata.Encode(value);
        // Each piece is wrapped in quotes and the pieces are joined by one space.
        Assert.StartsWith("\"" + new string('a', 255) + "\" \"", rdata);
        // The last piece ends with the escaped quote and escaped backslash, then its closing
        // quote.
        Assert.EndsWith("\\\"\\\\\"", rdata);
        Assert.Equal(value, TxtRdata.Decode(rdata));

        // Whitespace around and between quoted strings is dropped, and the pieces are
        // concatenated.
        Assert.Equal("abcdef", TxtRdata.Decode("  \"abc\" \"def\" "));
        // Unquoted text, or anything outside quotes, is returned as it came (trimmed).
        Assert.Equal("token", TxtRdata.Decode(" token "));
        Assert.Equal("\"abc\" x \"def\"", TxtRdata.Decode("\"abc\" x \"def\""));
    }
}
