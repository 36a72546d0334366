using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication.ExtendedProtection;

namespace Agent.Remote.WsMan;

/// <summary>
/// El handshake Negotiate/NTLM del transporte WS-Man, para poder sellar y desellar los mensajes.
/// </summary>
public sealed class WsManNegotiateHandler : DelegatingHandler
{
    static WsManNegotiateHandler()
        => AppContext.SetSwitch("System.Net.Security.UseManagedNtlm", true);

    private readonly string username;
    private readonly string password;
    private readonly Func<byte[]?> canalBindingProvider;
    private readonly bool sellarMensajes;

    /// <summary>
    /// Bloqueo por instancia para las llamadas al contexto NTLM: no soporta accesos concurrentes,
    /// y el sellado y el descifrado tienen que ir en orden.
    /// </summary>
    private readonly SemaphoreSlim turno = new(1, 1);

    private NegotiateAuthentication? contexto;

    /// <summary>Creates a new instance of the <see cref="WsManNegotiateHandler"/> class.</summary>
    /// <param name="username">The service username.</param>
    /// <param name="password">The service password.</param>
    /// <param name="channelBindingProvider">
    /// The TLS channel binding of the underlying connection. Returns <see langword="null"/> for HTTP and while no
    /// certificate has been captured yet.
    /// </param>
    /// <param name="sealMessages">
    /// <see langword="true"/> to seal under NTLM (<c>WsManExecutorFactory</c>, over HTTP and without TLS).
    ///  false to leave the body in the clear, on top of the TLS that already travels the channel.
    /// </param>
        public WsManNegotiateHandler(
        string username,
        string password,
        Func<byte[]?> channelBindingProvider,
        bool sealMessages = false)
    {
        this.username = username;
        this.password = password;
        this.canalBindingProvider = channelBindingProvider;
        this.sellarMensajes = sealMessages;
    }

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The content is buffered once up front, so it can be resent on every handshake leg and
        // sealed whole.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(ct);
        var mediaType = request.Content?.Headers.ContentType;

        return sellarMensajes
            ? await SelladoAsync(request, body, ct)
            : await EnClaroAsync(request, body, mediaType, ct);
    }

    /// <summary>
    /// Sin sellado: el cuerpo va en claro sobre el TLS y el handshake se repite en cada petición.
    /// </summary>
    private async Task<HttpResponseMessage> EnClaroAsync(HttpRequestMessage request, byte[]? body, MediaTypeHeaderValue? mediaType, CancellationToken ct)
    {
        // The first attempt goes out with no token. Only a 401 starts the handshake, and a new
        // context is built for every request on this path.
        var primera = await base.SendAsync(Clonar(request, body, mediaType, token: null), ct);
        if (primera.StatusCode != HttpStatusCode.Unauthorized)
            return primera;
        primera.Dispose();

        // The channel binding is read after the first send, so the TLS certificate has already
        // been captured by then.
        using var binding = Binding();
        using var auth = Autenticador(binding);

        var negotiate = auth.GetOutgoingBlob(ReadOnlySpan<byte>.Empty, out var estado)
            ?? throw NoArmoElPrimerToken(estado);

        // Every leg is sent as a fresh clone, because an HttpRequestMessage cannot be sent twice.
        // The body bytes read up front are reused each time.
        var segunda = await base.SendAsync(Clonar(request, body, mediaType, token: negotiate), ct);
        var challenge = Desafio(segunda);
        // A response with no Negotiate challenge, whether a success or a 401 without one, is
        // returned as it is.
        if (challenge is null)
            return segunda;

        segunda.Dispose();
        var responde = auth.GetOutgoingBlob(challenge, out var estado2)
            ?? throw new InvalidOperationException($"NTLM no pudo responder al desafío ({estado2}).");

        return await base.SendAsync(Clonar(request, body, mediaType, token: responde), ct);
    }

    /// <summary>
    /// El sellado, serializado por instancia (<see cref="turno"/>), con una renegociación si el
    /// WinRM responde 401 sobre un contexto ya armado.
    /// </summary>
    private async Task<HttpResponseMessage> SelladoAsync(HttpRequestMessage request, byte[]? body, CancellationToken ct)
    {
        // The lock is held across the handshake, the wrap, the send and the unwrap. That keeps
        // each response unwrapped in the same order the requests were wrapped.
        await turno.WaitAsync(ct);
        try
        {
            // A 401 is retried only when it comes back on a context that existed before this call.
            // A 401 from a handshake that was just made is returned as it is, so the retry cannot
            // loop.
            var habiaContexto = contexto is not null;
            var resultado = await UnaVueltaAsync(request, body, ct);

            if (resultado.StatusCode != HttpStatusCode.Unauthorized || !habiaContexto)
                return resultado;

            resultado.Dispose();
            // The stale context is dropped, and the retry below runs a full handshake again while
            // still holding the lock.
            contexto?.Dispose();
            contexto = null;
            return await UnaVueltaAsync(request, body, ct);
        }
        finally
        {
            turno.Release();
        }
    }

    private async Task<HttpResponseMessage> UnaVueltaAsync(HttpRequestMessage original, byte[]? body, CancellationToken ct)
    {
        string? token = null;

        if (contexto is null)
        {
            (contexto, token) = await ApretonAsync(original.RequestUri!, ct);
        }

        var cuerpo = body ?? Array.Empty<byte>();
        var sobre = new ArrayBufferWriter<byte>();
        // The whole SOAP body is sealed. An empty body is sealed too, so every request on this
        // path is encrypted.
        var estado = contexto.Wrap(cuerpo, sobre, true, out var cifrado);

        if (estado != NegotiateAuthenticationStatusCode.Completed || !cifrado)
            throw new InvalidOperationException(
                $"El contexto NTLM no pudo SELLAR el mensaje (estado {estado}, cifrado {cifrado}). Sin sellado " +
                $"el cuerpo iría en claro por el 5985, así que no se manda: el WinRM lo rechazaría igual por " +
                $"AllowUnencrypted, y si no lo rechazara sería peor.");

        var cifrada = new HttpRequestMessage(original.Method, original.RequestUri)
        {
            Content = WsManEncryptedMessage.Build(sobre.WrittenSpan, cuerpo.Length),
        };

        // Only the request that completes the handshake carries the Authorization token. Later
        // requests rely on the connection that was already authenticated.
        if (token is not null)
            cifrada.Headers.Authorization = new AuthenticationHeaderValue("Negotiate", token);

        var respuesta = await base.SendAsync(cifrada, ct);

        // A 401 is returned undecrypted, so SelladoAsync can see it and renegotiate.
        return respuesta.StatusCode == HttpStatusCode.Unauthorized ? respuesta : await DescifrarAsync(respuesta, ct);
    }

    /// <summary>El primer viaje: devuelve el contexto y el token para la cabecera.</summary>
    private async Task<(NegotiateAuthentication Autenticador, string Token)> ApretonAsync(Uri uri, CancellationToken ct)
    {
        using var binding = Binding();
        var auth = Autenticador(binding);

        var token = auth.GetOutgoingBlob(ReadOnlySpan<byte>.Empty, out var estado);
        if (token is null)
        {
            auth.Dispose();
            throw NoArmoElPrimerToken(estado);
        }

        // The negotiate token travels on an empty POST, so the sealed body is never sent before
        // the context exists.
        using var desafio = await base.SendAsync(Vacia(uri, Convert.ToBase64String(token)), ct);
        var challenge = Desafio(desafio);

        if (challenge is null)
        {
            auth.Dispose();
            throw new InvalidOperationException(
                $"El WinRM de '{uri.Host}' no devolvió el desafío NTLM (HTTP {(int)desafio.StatusCode}). Por el " +
                $"5985 la causa medida es que el servicio no tenga Negotiate habilitado; por HTTPS, que el listener no sea el que se cree.");
        }

        var responde = auth.GetOutgoingBlob(challenge, out var estado2);
        if (responde is null)
        {
            auth.Dispose();
            throw new InvalidOperationException($"NTLM no pudo responder al desafío ({estado2}).");
        }

        // The caller keeps this context and disposes it; it is the one later used for Wrap and
        // Unwrap.
        return (auth, Convert.ToBase64String(responde));
    }

    /// <summary>
    /// Descifra el sobre de la respuesta con el MISMO contexto. El WinRM responde sellado y la
    /// única vía para leerlo es el <c>Unwrap</c> del contexto de esta sesión, en el orden en que
    /// llegan los mensajes. Dos operaciones sellando a la vez bajo ese contexto rompen ese orden y
    /// por eso la serialización no es negociable.
    /// </summary>
    private async Task<HttpResponseMessage> DescifrarAsync(HttpResponseMessage respuesta, CancellationToken ct)
    {
        // The body is read before the content type is checked. If the response is returned
        // unsealed, its content is already buffered.
        var bruto = await respuesta.Content.ReadAsByteArrayAsync(ct);

        if (!WsManEncryptedMessage.LooksEncrypted(respuesta.Content.Headers.ContentType))
            return respuesta;

        var sobre = WsManEncryptedMessage.Parse(bruto, respuesta.Content.Headers.ContentType, out var longClaro);

        var claro = new ArrayBufferWriter<byte>();
        var estado = contexto!.Unwrap(sobre.Span, claro, out var cifrado);

        if (estado != NegotiateAuthenticationStatusCode.Completed)
            throw new InvalidOperationException(
                $"No se pudo descifrar la respuesta del WinRM (estado {estado}). Es lo que pasa si el flujo de " +
                $"NTLM se desincroniza: dos operaciones sellando a la vez sobre el mismo contexto, o un contexto rearmado a mitad de una sesión.");

        if (!cifrado)
            throw new InvalidOperationException(
                "El WinRM contestó dentro de un sobre pero SIN cifrar. No se acepta: sería aceptar en claro lo que este riel existe para cifrar.");

        // A negative declared length means none was given, and the length check is skipped.
        if (longClaro >= 0 && claro.WrittenCount != longClaro)
            throw new InvalidOperationException(
                $"El WinRM declaró {longClaro} bytes de claro y descifraron {claro.WrittenCount}. No se parsea " +
                $"medio sobre SOAP como si fuera uno entero.");

        var descifrada = new HttpResponseMessage(respuesta.StatusCode)
        {
            ReasonPhrase = respuesta.ReasonPhrase,
            Version = respuesta.Version,
            Content = new ByteArrayContent(claro.WrittenSpan.ToArray()),
        };
        // The content type is reset to plain SOAP, because the encrypted multipart type no longer
        // describes the body.
        descifrada.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/soap+xml; charset=UTF-8");

        respuesta.Dispose();
        return descifrada;
    }

    private static InvalidOperationException NoArmoElPrimerToken(NegotiateAuthenticationStatusCode estado)
        => new(
            $"NTLM no pudo armar el primer token ({estado}). Si el estado es 'Unsupported', falta el " +
            "interruptor System.Net.Security.UseManagedNtlm.");

    /// <summary>El <c>ChannelBinding</c> desde el proveedor, <c>null</c> si todavía no hay cert o es HTTP.</summary>
    private SecChannelBindings? Binding()
    {
        var datos = canalBindingProvider.Invoke();
        return datos is null ? null : new SecChannelBindings(datos);
    }

    private NegotiateAuthentication Autenticador(SecChannelBindings? binding)
    {
        var options = new NegotiateAuthenticationClientOptions
        {
            Package = "NTLM",
            Credential = WsManCredential.Parse(username, password),
        };

        // Sealing requires EncryptAndSign. Without it, Wrap could return an unencrypted result,
        // which UnaVueltaAsync rejects.
        if (sellarMensajes)
            options.RequiredProtectionLevel = ProtectionLevel.EncryptAndSign;

        if (binding is not null)
            options.Binding = binding;

        return new NegotiateAuthentication(options);
    }

    private static byte[]? Desafio(HttpResponseMessage respuesta)
    {
        if (respuesta.StatusCode != HttpStatusCode.Unauthorized)
            return null;

        var challenge = respuesta.Headers.WwwAuthenticate
            .FirstOrDefault(h => h.Scheme.Equals("Negotiate", StringComparison.OrdinalIgnoreCase))?
            .Parameter;

        // An empty or missing Negotiate parameter counts as no challenge. A value that is not
        // valid base64 throws FormatException.
        return string.IsNullOrEmpty(challenge) ? null : Convert.FromBase64String(challenge);
    }

    private static HttpRequestMessage Vacia(Uri uri, string token)
    {
        var vacia = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new ByteArrayContent(Array.Empty<byte>()),
        };
        vacia.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/soap+xml; charset=UTF-8");
        vacia.Headers.Authorization = new AuthenticationHeaderValue("Negotiate", token);
        return vacia;
    }

    private static HttpRequestMessage Clonar(HttpRequestMessage original, byte[]? body,
        MediaTypeHeaderValue? mediaType, byte[]? token)
    {
        var clon = new HttpRequestMessage(original.Method, original.RequestUri);

        if (body is not null)
        {
            clon.Content = new ByteArrayContent(body);
            if (mediaType is not null)
                clon.Content.Headers.ContentType = mediaType;
        }

        if (token is not null)
            clon.Headers.Authorization =
                new AuthenticationHeaderValue("Negotiate", Convert.ToBase64String(token));

        return clon;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            contexto?.Dispose();
            turno.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// El enlace de canal en memoria nativa, para el <c>NegotiateAuthentication</c>.
    /// </summary>
    private sealed class SecChannelBindings : ChannelBinding
    {
        /// <summary>
        /// The handle is owned, so the native copy is freed by ReleaseHandle when the binding is
        /// disposed. This is why callers wrap it in using.
        /// </summary>
        public SecChannelBindings(byte[] datos) : base(ownsHandle: true)
        {
            size = datos.Length;
            var nativo = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            System.Runtime.InteropServices.Marshal.Copy(datos, 0, nativo, size);
            SetHandle(nativo);
        }

        public override int Size => size;

        protected override bool ReleaseHandle()
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(handle);
            return true;
        }

        private readonly int size;
    }
}
