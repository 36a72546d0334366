using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;

namespace ControlPlane.Core.Contracts
{
    /// <summary>
    /// Tokens que devuelve la prueba de conexión: la consola y la pantalla leen la
    /// misma frase.
    /// </summary>
    public static class ConnectionTestTokens
    {
        public const string ConexionOk = "connection-ok";
        public const string ConexionOkCertificadoSinConfianza = "connection-ok-untrusted-cert";
        /// <summary>
        /// Applies only to ConexionOkConCertificadoSinConfianza; the management-cert variant hands
        /// its fingerprint to TargetFailureTokens.
        /// </summary>
        private const int LargoDeLaHuella = 16;
        public const string CertificadoDeGestionSinConfianza = "management-cert-untrusted";
        public const string FaltanPermisosDeKubernetes = "k8s-rbac-missing";
        public const string PruebaFallida = "connection-test-failed";
        public const string ProxmoxSinPermisoParaInstalar = "proxmox-permission-denied";
        public const string SinZmcertmgr = "zimbra-no-zmcertmgr";
        public const string ZimbraMultinodoBase = "zimbra-multinode";
        public const string ContenedoresDelProductoBase = "docker-product-containers";
        public const string FortiGateDeEvaluacion = "fortigate-evaluation-license";
        public const string CpanelVhostConOtrosNombresBase = "cpanel-vhost-other-names";
        public const string DirectorioAbiertoEnWindowsAviso = "winrm-dir-open-to-users";
        public const string CuentaDeAwsOk = "aws-account-ok";
        public const string CuentaDeOciOk = "oci-account-ok";
        public const string CuentaDeGoogleOk = "gcp-account-ok";
        public const string CuentaDeNubeOk = "cloud-account-ok";
        public const string CuentaDeNubeOkCertificadoSinConfianza = "cloud-account-ok-untrusted-cert";
        public const string NubeSinRegistroDeConexion = "cloud-no-connection-record";
        public const string NubeSinProbador = "cloud-type-has-no-tester";
        public const string NubeSinAlmacen = "cloud-store-not-listable";
        public const string NubeSinPermisoParaListar = "cloud-list-denied";
        public const string CerberusServicioDetenido = "cerberus-service-stopped";
        public const string ConfigLocalYEndpointOk = "local-config-and-endpoint-ok";
        /// <summary>
        /// These detail values are attached only to reasons without '=' yet, so an existing detail
        /// is never overwritten.
        /// </summary>
        private const string ContraElServidor = "ViaManagementHost";
        private const string ContraElServidorSinConexion = "ViaHostUnreached";
        public const string SinRegistroDeConexion = "no-connection-record";
        public const string CredencialesRechazadas = "management-credentials-rejected";
        public const string CredencialDeLaPlataformaRechazada = "platform-credentials-rejected";
        public const string HostDeGestionNoPermitido = "management-host-not-allowed";
        public const string GestionDevolvioError = "management-endpoint-error";
        public const string EstadoDeInstanciaIlegible = "instance-state-unreadable";
        public const string SitioInexistente = "site-not-found";
        public const string GestionOkSinBindingHttps = "management-ok-no-https-binding";
        public const string SesionAbiertaSinEjecutar = "session-opened-cannot-execute";
        public const string SesionNoAbrio = "management-session-not-opened";
        public const string SesionYEndpointOk = "session-and-endpoint-ok";
        public const string SesionOkSinSitio = "session-ok-no-site";
        public const string ConfigLocalOkSinSitio = "local-config-ok-no-site";
        public const string HuellaDeWinRmNoCoincide = "winrm-thumbprint-mismatch";
        public const string InstanciaNoEncontrada = "sql-instance-not-found";
        public const string RedDeInstanciaNoLista = "sql-network-not-ready";
        public const string TipoSinProbador = "target-type-has-no-tester";
        public const string VaultAlcanzable = "vault-reachable";
        public const string VaultSinCredenciales = "vault-credentials-missing";
        public const string VaultConDirectorioInvalido = "vault-tenant-id-malformed";
        public const string VaultSinToken = "vault-token-not-issued";
        public const string VaultDirectorioNoDisponible = "vault-directory-unavailable";
        public const string VaultRechazoLaAutenticacion = "vault-authentication-rejected";
        public const string VaultNegoElAcceso = "vault-access-denied";

        /// <param name="huella">La huella del certificado; solo se publican los primeros
        /// <see cref="LargoDeLaHuella"/> caracteres. Vacía equivale a no traer.</param>
        public static string ConexionOkConCertificadoSinConfianza(string huella)
        {
            // Letras y dígitos ASCII y nada más: el recibo va en una línea.
            string limpia = new string((huella ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray());

            // The trailing part is cut to 16 characters and uppercased, so "ab:cd" gives
            // "connection-ok-untrusted-cert=ABCD". With nothing left after filtering, the bare
            // token is published.
            return limpia.Length == 0
                ? ConexionOkCertificadoSinConfianza
                : ConexionOkCertificadoSinConfianza + "=" + (limpia.Length <= LargoDeLaHuella ? limpia : limpia.Substring(0, LargoDeLaHuella)).ToUpperInvariant();
        }



        /// <summary>Idem para el certificado del servidor de gestión.</summary>
        public static string CertificadoDeGestionSinConfianzaCon(string huella)
            => TargetFailureTokens.ConLaHuellaEntera(CertificadoDeGestionSinConfianza, huella);



        /// <summary>
        /// A la línea <see cref="SinZmcertmgr"/> le agrega la ruta donde se buscó.
        /// </summary>
        public static string SinZmcertmgrEn(string ruta)
            => SinZmcertmgr + "=" + ruta;



        /// <param name="servidores">Cuántos servidores respondieron.</param>
        public static string ZimbraMultinodo(int servidores)
            => $"{ZimbraMultinodoBase}={servidores}";

        /// <summary>Con licencia de evaluación, el éxito llano se cambia por su aviso.</summary>
        public static string ConLaLicenciaDeEvaluacion(bool evaluacion, string deSiempre)
            => evaluacion && deSiempre == ConexionOk ? FortiGateDeEvaluacion : deSiempre;

        /// <summary>
        /// No check on the count: zero or a negative number is still printed after '='.
        /// </summary>
        public static string CpanelVhostConOtrosNombres(int cuantos)
            => $"{CpanelVhostConOtrosNombresBase}={cuantos}";

        /// <summary>
        /// Only a positive count replaces the fallback token; zero or less keeps deSiempre.
        /// </summary>
        public static string ConLosOtrosNombresDelVhost(int cuantos, string deSiempre)
            => cuantos > 0 ? CpanelVhostConOtrosNombres(cuantos) : deSiempre;

        /// <summary>Con el directorio abierto a usuarios en Windows, se publica el aviso.</summary>
        public static string ConElAvisoDeWindows(bool abierto, string deSiempre)
            => abierto ? DirectorioAbiertoEnWindowsAviso : deSiempre;

        /// <summary>
        /// Contenedores del servidor que corren la imagen del producto.
        /// </summary>
        public static string ContenedoresDelProducto(int cuantos)
            => $"{ContenedoresDelProductoBase}={cuantos}";

        /// <summary>
        /// Same rule as the vhost names: only more than zero containers replaces the fallback.
        /// </summary>
        public static string ConLosContenedores(int cuantos, string deSiempre)
            => cuantos > 0 ? ContenedoresDelProducto(cuantos) : deSiempre;

        /// <summary>
        /// Cuando el tropiezo habla del sitio o del contenedor —Docker sin acceso, la
        /// ruta no permitida, el contenedor que no está o no corre, la carpeta sin
        /// montaje, la ruta de Windows no válida— se publica el token tal cual; lo
        /// demás pasa por <see cref="Clasificar"/>.
        /// </summary>
        public static string DelSitioOElContenedor(TargetOperationFailedException fallo)
        {
            // Any token not in this list, including those carrying "=data", goes to Clasificar,
            // which still returns the TargetOperationFailedException's own token.
            switch (fallo.Published)
            {
                case "docker-not-accessible":
                case "docker-paths-required":
                case "site-path-not-allowed":
                case "docker-container-not-found":
                case "docker-container-not-running":
                case "docker-path-not-mounted":
                case "site-location-not-valid":
                case "winrm-command-not-found":
                case "docker-single-file-mount":
                case "docker-file-not-readable":
                case "winrm-not-supported-here":
                case "windows-place-unreadable":
                case "winrm-connection-incomplete":
                case "tomcat-keystore-dir-missing":
                case "windows-path-not-valid":
                case "winrm-apache-service-not-found":
                case "windows-path-is-reparse-point":
                case "windows-dir-writable":
                    return fallo.Published;
                default:
                    return Clasificar(fallo);
            }
        }

        /// <summary>La cuenta de AWS ya abierta: el Account ID solo se publica si son
        /// doce dígitos. Sin cuenta, el éxito llano.</summary>
        public static string CuentaDeAwsOkCon(string cuenta)
            => cuenta is null
                ? ConexionOk
                : cuenta.Length == 12 && cuenta.All(char.IsAsciiDigit)
                    ? CuentaDeAwsOk + "=" + cuenta
                    : CuentaDeAwsOk;

        /// <summary>Los fallos propios de la cuenta de AWS se publican tal cual; lo
        /// demás pasa por <see cref="Clasificar"/>.</summary>
        public static string DeLaCuentaDeAws(TargetOperationFailedException fallo)
            => fallo.Published is "aws-role-orbit-identity-missing"
                or "aws-role-without-external-id"
                or "aws-account-credential-incomplete"
                or "aws-orbit-identity-mismatch"
                ? fallo.Published
                : Clasificar(fallo);



        /// <summary>
        /// Plesk: los fallos propios del panel se publican tal cual; lo demás pasa por
        /// <see cref="Clasificar"/>.
        /// </summary>
        public static string DePlesk(TargetOperationFailedException fallo)
            => fallo.Published is "plesk-permission-denied"
                or "plesk-invalid-management-host" or "plesk-api-error"
                or "plesk-no-subscriptions"
                ? fallo.Published
                : Clasificar(fallo);

        /// <summary>Cerberus: los fallos propios del servicio se publican tal cual,
        /// algunos con su dato tras un <c>=</c>; lo demás pasa por
        /// <see cref="Clasificar"/>.</summary>
        public static string DeCerberus(TargetOperationFailedException fallo)
            => fallo.Published is "cerberus-service-not-found"
                or "cerberus-several-services"
                or "cerberus-satellite-ip-not-allowed"
                || ConSuDato(fallo.Published, "cerberus-satellite-ip-blocked")
                || ConSuDato(fallo.Published, "cerberus-probe-budget-spent")
                || ConSuDato(fallo.Published, "cerberus-rules-too-strict")
                ? fallo.Published
                : Clasificar(fallo);

        /// <summary>
        /// Un token seco o que cuelga datos tras un signo igual (<c>token</c> /
        /// <c>token=datos</c>). Coincide como prefijo exacto: un token hermano más
        /// largo no empareja.
        /// </summary>
        private static bool ConSuDato(string motivo, string token)
            => motivo == token || motivo.StartsWith(token + "=", StringComparison.Ordinal);

        /// <summary>
        /// Marca que la prueba se hizo contra el servidor de gestión, salvo que el
        /// motivo ya traiga su detalle.
        /// </summary>
        public static string ProbadoContraElServidor(string motivo)
            => motivo.Contains('=') ? motivo : ConDetalle(motivo, ContraElServidor);

        /// <summary>Idem cuando no se llegó al servidor.</summary>
        public static string ProbadoContraElServidorSinConexion(string motivo)
            => motivo.Contains('=') ? motivo : ConDetalle(motivo, ContraElServidorSinConexion);

        /// <summary>
        /// El SDK de la plataforma de nube dispara sus errores de API como tipos
        /// propios: sin esto la credencial rechazada saldría bajo el rótulo de fallo de
        /// red. El estado se busca por nombre en <c>StatusCode</c>, <c>Status</c> y
        /// <c>HttpStatusCode</c>, y el código en <c>ErrorCode</c> y <c>ServiceCode</c>.
        /// </summary>
        public static string DeLaPlataforma(Exception excepcion)
        {
            // Each of the public entry points throws on null instead of classifying it.
            ArgumentNullException.ThrowIfNull(excepcion);

            // Each link of the InnerException chain is checked before any classification, so an
            // SDK error wrapped inside a network exception still reads as a rejected credential
            // and not as a network failure.
            for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
                if (EsCredencialRechazada(actual))
                    return CredencialDeLaPlataformaRechazada;

            // This fallback covers errors that carry no SDK signal. A plain HTTP 401/403 from
            // Clasificar is renamed to the platform token, so every cloud rejection publishes the
            // same way.
            string clasificado = Clasificar(excepcion);
            return clasificado == CredencialesRechazadas ? CredencialDeLaPlataformaRechazada : clasificado;
        }

        /// <summary>
        /// Ordinal comparison; AccessDenied-style codes also appear in CodigosDePermisoNegado,
        /// which EsPermisoNegado relies on.
        /// </summary>
        private static readonly HashSet<string> CodigosDeCredencialRechazada = new(StringComparer.Ordinal)
        {
            "InvalidClientTokenId", "SignatureDoesNotMatch", "AccessDenied", "AccessDeniedException",
            "UnrecognizedClientException", "InvalidAccessKeyId", "ExpiredToken", "ExpiredTokenException",
            "NotAuthenticated", "NotAuthorizedOrNotFound"
        };

        // Los códigos de credencial que significan permiso negado, no autenticación fallida.
        private static readonly HashSet<string> CodigosDePermisoNegado = new(StringComparer.Ordinal)
        {
            "AccessDenied", "AccessDeniedException", "NotAuthorizedOrNotFound"
        };

        // Tipos de excepción de los SDKs que significan credencial rechazada; por nombre
        // porque no todos los SDKs están cargados en el proceso.
        private static readonly HashSet<string> TiposDeCredencialRechazada = new(StringComparer.Ordinal)
        {
            "TokenResponseException", "AuthenticationFailedException"
        };

        /// <summary>
        /// Everything here goes through reflection by property name, so an SDK only has to expose
        /// these properties. Any property that is missing or of another type is skipped without
        /// failing.
        /// </summary>
        private static bool EsCredencialRechazada(Exception e)
        {
            Type tipo = e.GetType();

            // Matched on the short type name only, so a namespaced type with the same name also
            // counts.
            string? porNombre = tipo.Name;
            if (porNombre is not null && TiposDeCredencialRechazada.Contains(porNombre))
                return true;

            // Each property is tried in turn: first as a gRPC enum by name, then as an HTTP status
            // as an enum or an int. The first match with 401/403 or
            // Unauthenticated/PermissionDenied wins.
            foreach (string prop in new[] { "StatusCode", "Status", "HttpStatusCode" })
            {
                object? valor = tipo.GetProperty(prop)?.GetValue(e);
                // An HttpStatusCode value gets no name from EstadoDeGrpc, so it falls through to
                // the numeric check below.
                if (EstadoDeGrpc(valor) is GrpcSinAutenticar or GrpcPermisoNegado)
                    return true;
                int? status = valor switch
                {
                    System.Net.HttpStatusCode estado => (int)estado,
                    int estado => estado,
                    _ => null
                };
                if (status is 401 or 403)
                    return true;
            }

            // Only string codes are compared, and ordinally, so "accessdenied" in another case
            // does not match.
            foreach (string prop in new[] { "ErrorCode", "ServiceCode" })
                if (tipo.GetProperty(prop)?.GetValue(e) is string codigo && CodigosDeCredencialRechazada.Contains(codigo))
                    return true;

            return false;
        }


        /// <summary>True cuando la cadena de causas trae un permiso negado: un código
        /// de credencial que es de permiso negado, o el estado gRPC
        /// <c>PermissionDenied</c>. Al estilo de <see cref="EsCredencialRechazada" />.</summary>
        public static bool EsPermisoNegado(Exception excepcion)
        {
            ArgumentNullException.ThrowIfNull(excepcion);

            for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
            {
                Type tipo = actual.GetType();
                // The first known credential code decides the whole answer, even down the chain. A
                // NotAuthenticated code returns false at once, and deeper causes are not examined.
                foreach (string prop in new[] { "ErrorCode", "ServiceCode" })
                    if (tipo.GetProperty(prop)?.GetValue(actual) is string codigo && CodigosDeCredencialRechazada.Contains(codigo))
                        return CodigosDePermisoNegado.Contains(codigo);

                // HttpStatusCode is left out here. A bare 403 does not count as permission denied;
                // only a code or a gRPC name does.
                foreach (string prop in new[] { "StatusCode", "Status" })
                    if (EstadoDeGrpc(tipo.GetProperty(prop)?.GetValue(actual)) == GrpcPermisoNegado)
                        return true;
            }
            return false;
        }

        private const string GrpcSinAutenticar = "Unauthenticated";
        private const string GrpcPermisoNegado = "PermissionDenied";

        /// <summary>
        /// El nombre del estado gRPC con <c>ToString()</c>: se compara por nombre, no
        /// por tipo, porque el enum puede venir de distintas bibliotecas. Un
        /// <see cref="System.Net.HttpStatusCode"/> no cuenta.
        /// </summary>
        private static string? EstadoDeGrpc(object? valor)
            => valor is Enum nombrado and not System.Net.HttpStatusCode ? nombrado.ToString() : null;

        /// <summary>
        /// The limit is measured in UTF-8 bytes before hex encoding, so the hex part is at most 64
        /// characters.
        /// </summary>
        private const int BytesDelNombreBuscado = 32;

        /// <summary>
        /// El sitio no encontrado, con el nombre buscado en hexadecimal.
        /// </summary>
        /// <param name="nombre">El nombre del sitio que se buscó.</param>
        public static string SitioInexistenteCon(string? nombre)
        {
            byte[] buscado = System.Text.Encoding.UTF8.GetBytes(nombre?.Trim() ?? string.Empty);
            if (buscado.Length == 0)
                return SitioInexistente;

            // El recibo es una línea: un nombre largo se recorta sin partir un carácter
            // y se marca con «…».
            if (buscado.Length > BytesDelNombreBuscado)
            {
                ReadOnlySpan<byte> elipsis = "…"u8;
                int corte = BytesDelNombreBuscado - elipsis.Length;
                // The cut moves back over UTF-8 continuation bytes (10xxxxxx) so a multibyte
                // character is never split. With 32 bytes and the 3-byte ellipsis, the cut starts
                // at 29 and the result is at most 32 bytes.
                while (corte > 0 && (buscado[corte] & 0xC0) == 0x80)
                    corte--;
                byte[] acortado = new byte[corte + elipsis.Length];
                buscado.AsSpan(0, corte).CopyTo(acortado);
                elipsis.CopyTo(acortado.AsSpan(corte));
                buscado = acortado;
            }
            // Hex keeps any name on a single line with no '=' or separators. For example, "ab"
            // becomes "6162", giving "site-not-found=6162".
            return SitioInexistente + "=" + Convert.ToHexString(buscado);
        }

        /// <summary>
        /// El directorio del vault no disponible, con su causa si la hay.
        /// </summary>
        public static string VaultDirectorioNoDisponibleCon(string causa)
            => ConDetalleSiHay(VaultDirectorioNoDisponible, causa);

        /// <summary>
        /// La parte del motivo la decide la excepción: las credenciales que faltan, el
        /// directorio inválido o, si no, el tipo sin clasificar.
        /// </summary>
        public static string DeVaultInoperable(VaultInoperableException excepcion)
            => excepcion switch
            {
                VaultSinCredencialesException faltantes => ConDetalleSiHay(VaultSinCredenciales,
                    CredencialesDelVault.SufijoDeFaltas(faltantes.Faltan)),
                VaultConDirectorioInvalidoException => VaultConDirectorioInvalido,
                _ => TlsProbeTokens.SinClasificar(excepcion.GetType().Name),
            };

        /// <summary>
        /// An empty detail gives the bare token rather than "token=".
        /// </summary>
        private static string ConDetalleSiHay(string token, string detalle)
            => detalle.Length == 0 ? token : ConDetalle(token, detalle);


        /// <summary>
        /// Los tokens seguidos de <c>=detalle</c>: <see cref="ConTipo"/> trae el tipo
        /// de la excepción.
        /// </summary>
        public static string ConTipo(string token, Exception excepcion)
        {
            ArgumentNullException.ThrowIfNull(excepcion);
            return token + "=" + excepcion.GetType().Name;
        }

        public static string ConDetalle(string token, string detalle)
            => token + "=" + detalle;

        public static string ConCodigo(string token, int codigo)
            => token + "=" + codigo.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Devuelve el token de qué falló: la respuesta HTTP con estado, el token de la
        /// operación, un fallo de red o, si no, el tipo de la excepción.
        /// </summary>
        public static string Clasificar(Exception excepcion)
        {
            ArgumentNullException.ThrowIfNull(excepcion);

            // La primera respuesta HTTP con estado decide: 401/403 es credencial
            // rechazada, cualquier otro es error del servidor de gestión.
            for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
                if (actual is HttpRequestException { StatusCode: System.Net.HttpStatusCode estado })
                    return estado is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                        ? CredencialesRechazadas
                        : GestionDevolvioError;

            // Un fallo de operación ya trae su token.
            if (excepcion is TargetOperationFailedException fallo)
                return fallo.Published;

            // A network cause anywhere in the chain sends the outermost exception to the TLS probe
            // classifier, not the inner one that matched.
            for (Exception? actual = excepcion; actual is not null; actual = actual.InnerException)
                if (actual is SocketException or IOException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
                    return TlsProbeTokens.Clasificar(excepcion);

            // Uses the literal, which equals PruebaFallida; the type name comes after '=', as in
            // "connection-test-failed=InvalidOperationException".
            return ConTipo("connection-test-failed", excepcion);
        }
    }
}
