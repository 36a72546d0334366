// Ejemplo de ControlPlane.Core: cada bloque llama a la biblioteca con datos escritos aquí e imprime lo que devuelve.
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;
using ControlPlane.Core.Notifications;
using ControlPlane.Core.Security;
using ControlPlane.Core.Services;

// 1. Política de renovación: un certificado de 90 días que vence el 1 de junio.
var vence = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
// The 90-day life is what the margins are weighed against. Going by the labels, no written margin
// takes a sixth (15 days), giving 2026-05-17, and a 70-day margin is held to 60 days, giving
// 2026-04-02.
var vida = TimeSpan.FromDays(90);
Console.WriteLine("== Renovación (vida 90 d, vence 2026-06-01)");
Console.WriteLine($"sin margen escrito     -> {CertificateRenewalPolicy.ResolveRenewFrom(vence, vida, null, null):yyyy-MM-dd} (un sexto: 15 d)");
Console.WriteLine($"margen escrito 20 d    -> {CertificateRenewalPolicy.ResolveRenewFrom(vence, vida, 20, null):yyyy-MM-dd}");
Console.WriteLine($"margen escrito 70 d    -> {CertificateRenewalPolicy.ResolveRenewFrom(vence, vida, 70, null):yyyy-MM-dd} (no deja un tercio: 60 d)");
// The suggested window runs from 2026-05-10 to the expiry, and no margin is written, so this line
// shows the date chosen when a window is given.
var ventana = new VentanaDeRenovacionSugerida(new DateTime(2026, 5, 10, 0, 0, 0, DateTimeKind.Utc), vence, new Uri("https://ca.example/ari"));
Console.WriteLine($"ventana ARI 2026-05-10 -> {CertificateRenewalPolicy.ResolveRenewFrom(vence, vida, null, ventana):yyyy-MM-dd}");

// 2. Máquina de estados de la emisión: todo sale bien hasta que el despliegue falla.
Console.WriteLine("\n== Emisión con un despliegue que falla");
var estado = CertificateJobState.Pending;
var camino = new List<CertificateJobState> { estado };
// Records every state while stepping with Success until Deploying. The loop ends only if Success
// steps from Pending reach Deploying. The single Failure from Deploying then gives the state
// printed as terminal or not.
while (estado != CertificateJobState.Deploying)
    camino.Add(estado = IssuanceStateMachine.Next(estado, StepOutcome.Success));
camino.Add(estado = IssuanceStateMachine.Next(estado, StepOutcome.Failure));
Console.WriteLine($"{string.Join(" -> ", camino)} (terminal: {IssuanceStateMachine.IsTerminal(estado)})");

// 3. Plantillas de notificación: una válida y otra con un token que no existe.
Console.WriteLine("\n== Plantillas de notificación");
var renderer = new NotificationTemplateRenderer();
var aviso = new NotificationTemplateModel("Certificado renovado", "www.example.com vence en 2026", "info",
    "certificate.renewed", "certificate", "42", new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc));
// Tokens appear both without and with inner spaces ({{severity}} and {{ title }}), so the output
// shows whether both forms are replaced.
var hecho = renderer.Render("[{{severity}}] {{ title }}", "{{detail}} ({{entityType}} #{{entityId}}, {{createdAtUtc}})", aviso);
Console.WriteLine($"asunto: {hecho.Subject}\ncuerpo: {hecho.Body}");
// A template naming password is expected to throw NotificationTemplateException. If Render accepts
// it, the try prints the rendered subject instead.
try { var aceptada = renderer.Render("{{password}}", "cuerpo", aviso); Console.WriteLine($"aceptada: {aceptada.Subject}"); }
catch (NotificationTemplateException e) { Console.WriteLine($"rechazada: {e.Message}"); }

// 4. Contraseñas: corta, común con números al final, y una frase larga.
Console.WriteLine("\n== Contraseñas");
// The three candidates are six characters, a common word ending in digits, and a 30-character
// phrase with spaces. A null from MotivoDeRechazo prints as accepted.
foreach (var candidata in new[] { "corta1", "Password1234", "caballo correcto bateria grapa" })
    Console.WriteLine($"'{candidata}' -> {PasswordStrengthPolicy.MotivoDeRechazo(candidata) ?? "aceptada"}");

// 5. TXT (RFC 1035): un valor de 600 caracteres va en trozos de 255.
Console.WriteLine("\n== TXT rdata");
// 598 letters, a double quote and a z make 600 characters, which in 255-character pieces are 255,
// 255 and 90. The quote is a character a quoted TXT string must escape, so the round-trip check
// shows whether Decode undoes that escaping.
var valor = new string('a', 598) + "\"z";
var partes = TxtRdata.Split(valor);
var rdata = TxtRdata.Encode(valor);
Console.WriteLine($"partes: {string.Join(", ", partes.Select(p => p.Length))}; rdata de {rdata.Length} caracteres; vuelve igual: {TxtRdata.Decode(rdata) == valor}");
// Shows how Decode joins two quoted strings. By TXT convention they concatenate without the space,
// to abcdef.
Console.WriteLine($"Decode(\"\\\"abc\\\" \\\"def\\\"\") -> {TxtRdata.Decode("\"abc\" \"def\"")}");

// 6. Dominios autorizados (lee la Public Suffix List de /usr/share/publicsuffix).
Console.WriteLine("\n== Dominios autorizados: example.co.uk y co.uk, con subdominios");
// co.uk is listed beside example.co.uk. Since co.uk is a public suffix, the printed lines show
// whether otro.co.uk is covered and, for each covered name, which entry QuienLoCubre names.
var autorizacion = new AutorizacionDeDominios(false,
    [new DominioAutorizado("example.co.uk", false, true), new DominioAutorizado("co.uk", false, true)]);
foreach (var nombre in new[] { "a.b.example.co.uk", "*.example.co.uk", "otro.co.uk", "_acme-challenge.example.co.uk" })
    Console.WriteLine($"{nombre} -> {(autorizacion.Cubre(nombre) ? "cubierto por " + autorizacion.QuienLoCubre(nombre) : "no cubierto")}");

// 7. Sobre de secretos por cliente: sellar y abrir; otro cliente no lo abre.
Console.WriteLine("\n== Sobre de secretos por cliente");
var llave = TenantSecretEnvelope.NewDataKey();
var sellado = TenantSecretEnvelope.Seal(llave, 42, "db/password", "s3creto-de-prueba");
// Newlines in the AAD print as \n, so the tenant and reference it binds show on one line.
Console.WriteLine($"AAD: {Encoding.UTF8.GetString(TenantSecretEnvelope.BuildAad(42, "db/password")).Replace("\n", "\\n")}");
Console.WriteLine($"cifrado: {sellado.Ciphertext.Length} bytes; abierto: {TenantSecretEnvelope.Open(llave, 42, "db/password", sellado)}");
// The AAD built for tenant 43 differs from the one sealed under 42, so the tag check is expected
// to fail with CryptographicException.
try { Console.WriteLine($"con el tenant 43 se abre: {TenantSecretEnvelope.Open(llave, 43, "db/password", sellado)}"); }
catch (CryptographicException) { Console.WriteLine("con el tenant 43 no se abre (CryptographicException)"); }

// 8. Comando firmado para el agente: un ping firmado con una llave P-256 nueva.
Console.WriteLine("\n== Comando firmado (ping)");
using var llaveDeComandos = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var ahora = DateTimeOffset.UtcNow;
// Validity starts a minute before ahora, so the IsValidDescriptor check at ahora falls inside the
// 30-day window.
var descriptor = AgentMessageProtocol.DescribeSigningKey(llaveDeComandos, ahora.AddMinutes(-1), ahora.AddDays(30));
var ping = new PingCommand { IdempotencyKey = "ping-0001" };
// Sequence 1, issued now and expiring five minutes later, with a 16-byte random nonce. The
// signature field is empty here; SignCommand returns the envelope used from here on.
var sinFirmar = new SignedAgentCommandEnvelope(AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, descriptor.KeyId,
    Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, ahora.ToUnixTimeSeconds(), ahora.AddMinutes(5).ToUnixTimeSeconds(),
    Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), ping.IdempotencyKey, AgentMessageProtocol.CommandType(ping),
    Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(ping)), "");
var firmado = AgentMessageProtocol.SignCommand(sinFirmar, llaveDeComandos);
Console.WriteLine($"llave {descriptor.KeyId[..16]}… válida: {AgentMessageProtocol.IsValidDescriptor(descriptor, ahora)}");
Console.WriteLine($"{firmado.CommandType} {Encoding.UTF8.GetString(Convert.FromBase64String(firmado.CommandPayloadBase64))} -> verifica: {AgentMessageProtocol.VerifyCommandSignature(firmado, descriptor)}");
// A with expression copies every field, the signature included, so only the sequence differs from
// the signed envelope. Verifying the copy shows whether that signature covers the sequence.
var alterado = firmado with { Sequence = 2 };
Console.WriteLine($"con la secuencia cambiada a 2 -> verifica: {AgentMessageProtocol.VerifyCommandSignature(alterado, descriptor)}");
