using System.Globalization;
using System.Linq;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Uno por cada obstáculo que un destino puede encontrar.
/// </summary>
public static class TargetFailureTokens
{
    /// <summary>
    /// Every constant is a published token that operators see, so renaming a value changes what is
    /// shown and what anything matching on it sees. The C# names can be changed freely.
    /// </summary>
    public const string ConfiguracionIlegible = "server-config-unreadable";
    public const string LayoutDeSitiosAusente = "server-site-layout-missing";
    public const string ModuloSslNoHabilitado = "tls-module-not-enabled";
    public const string VhostNoActivado = "provisioned-vhost-not-enabled";
    public const string VhostNoDesactivado = "provisioned-vhost-not-disabled";
    public const string VhostNoBorrado = "provisioned-vhost-not-removed";
    public const string ModuloSslNoRevertido = "tls-module-not-reverted";
    public const string PuertoYaTieneBind = "port-already-bound";
    public const string AprovisionamientoNoSoportado = "endpoint-provisioning-unsupported";
    public const string NadieServiriaElCertificado = "no-endpoint-would-serve-certificate";
    public const string SitioDeIisNoExiste = "iis-site-does-not-exist";
    public const string PerfilDeF5NoExiste = "f5-profile-does-not-exist";
    public const string FaltaElVirtualServerDeF5 = "f5-virtual-server-missing";
    public const string VariosRespaldosSniEnF5 = "f5-multiple-sni-defaults";
    public const string PerfilDeF5CreadoComoRespaldoSni = "f5-profile-created-as-sni-default";
    public const string TipoDeLlaveDelPerfilDeF5Desconocido = "f5-keychain-key-type-unknown";
    public const string SincronizacionDeF5Fallo = "f5-config-sync-failed";
    public const string SincronizacionDeF5FalloEnElRollback = "f5-rollback-config-sync-failed";
    public const string FaltaElConsumidorDeFortiGate = "fortigate-consumer-missing";
    public const string ConsumidorDeFortiGateDesconocido = "fortigate-consumer-unknown";
    public const string FaltaElVipDeFortiGate = "fortigate-vip-name-missing";
    public const string VipDeFortiGateNoExiste = "fortigate-vip-not-found";
    public const string VipDeFortiGateSinSslOffload = "fortigate-vip-not-ssl-offload";
    public const string FormaDelVipDeFortiGateDesconocida = "fortigate-vip-shape-unknown";
    public const string ImportacionDeFortiGateNoDisponible = "fortigate-api-import-not-available";
    public const string CaRechazadaPorFortiGate = "fortigate-ca-rejected";
    public const string CaRechazadaPorFortiGateDeEvaluacion = "fortigate-ca-rejected-evaluation";
    public const string CaRechazadaPorFortiGateConLicencia = "fortigate-ca-rejected-licensed";
    /// <summary>
    /// The helper below appends "=code" only when a code is present. It takes the absolute value
    /// after widening to long, so int.MinValue gives 2147483648 instead of overflowing. For
    /// example, -5 gives "fortigate-cert-rejected=5".
    /// </summary>
    public const string CertificadoRechazadoPorFortiGate = "fortigate-cert-rejected";

    /// <summary>El código forma parte de la clave.</summary>
    public static string CertificadoRechazadoPorFortiGateCon(int? codigo)
        => codigo is null ? CertificadoRechazadoPorFortiGate : $"{CertificadoRechazadoPorFortiGate}={Math.Abs((long)codigo.Value).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// With a null code, the helper above returns the bare token unchanged, so callers without a
    /// device code still share one key.
    /// </summary>
    public const string FaltaElNumeroDeSerieDeFortiGateCloud = "forticloud-serial-missing";
    public const string CredencialDeFortiGateCloudRechazada = "forticloud-auth-rejected";
    public const string FaltaLaPolicyDeFortiWeb = "fortiweb-policy-missing";
    public const string PolicyDeFortiWebNoExiste = "fortiweb-policy-not-found";
    public const string PolicyDeFortiWebSinHttps = "fortiweb-policy-not-https";
    public const string SniDeFortiWebApagado = "fortiweb-sni-not-enabled";
    public const string DominioSniDeFortiWebNoExiste = "fortiweb-sni-domain-not-found";
    public const string SniEstrictoDeFortiWeb = "fortiweb-sni-strict";
    public const string CertificadoDeFortiWebDeOtroLado = "fortiweb-certificate-from-elsewhere";
    public const string FormaDeLaPolicyDeFortiWebDesconocida = "fortiweb-policy-shape-unknown";
    public const string ApiV2DeFortiWebNoDisponible = "fortiweb-api-v2-not-available";
    /// <summary>
    /// FortiWebRechazoCon below uses the same rule: it widens to long before Math.Abs, so a
    /// negative reply code such as -651 is published as "fortiweb-request-rejected=651".
    /// </summary>
    public const string FortiWebRechazo = "fortiweb-request-rejected";

    /// <summary>
    /// El código que contestó forma parte de la clave: así el panel puede decir qué pasó
    /// sin tener que leer la consola de FortiWeb.
    /// </summary>
    public static string FortiWebRechazoCon(int codigo)
        => $"{FortiWebRechazo}={Math.Abs((long)codigo).ToString(CultureInfo.InvariantCulture)}";
    /// <summary>
    /// These intermediate-list tokens carry no suffix, so every occurrence collapses to the same
    /// key.
    /// </summary>
    public const string IntermedioDeFortiWebSinNombre = "fortiweb-intermediate-name-unknown";
    public const string ListaDeIntermediosDeFortiWebNoDisponible = "fortiweb-intermediate-list-unavailable";
    public const string VariosIngressPublicanElHost = "kubernetes-multiple-ingresses";
    public const string VariosPaquetesDeCheckPoint = "checkpoint-multiple-packages";
    public const string FaltaElUsoDeCheckPoint = "checkpoint-use-missing";
    public const string HostDeSmart1CloudNoPermitido = "smart1cloud-host-not-allowed";
    public const string GatewayDeSmart1CloudSinPrueba = "smart1cloud-gateway-not-proven";

    /// <summary>No hay package activo del que copiar la configuración del box.</summary>
    public const string SinPaqueteDeCheckPoint = "checkpoint-no-package";

    public const string InterfazDeCiscoNoExiste = "cisco-interface-not-found";
    public const string SinInterfazDeCisco = "cisco-no-tls-interface";
    public const string VServerDeNetScalerNoExiste = "netscaler-vserver-not-found";
    public const string VariosCertKeysEnElVServer = "netscaler-multiple-certkeys";
    public const string CommitDePanOsFallo = "panos-commit-failed";
    public const string CommitDePanOsNoTermino = "panos-commit-timeout";
    public const string PerfilDePanOsSinAsignar = "panos-profile-not-assigned";
    public const string VariosPerfilesDePanOs = "panos-multiple-service-profiles";
    public const string PanOsRechazoLaPeticion = "panos-request-rejected";
    public const string AutoCommitDePanOsSinTerminar = "panos-auto-commit-pending";
    public const string GestionDePanOsSeReinicio = "panos-management-restarted";
    public const string SinZmcertmgr = "zimbra-no-zmcertmgr";
    public const string VariosGatewaysDeCheckPoint = "checkpoint-multiple-gateways";
    public const string ElGatewayNoCorrespondeAlHost = "checkpoint-gateway-host-mismatch";
    public const string GatewayDeCheckPointSinPrueba = "checkpoint-gateway-not-proven";

    /// <summary>El cluster tiene varios nodos.</summary>
    public const string ProxmoxTieneVariosNodos = "proxmox-multiple-nodes";

    /// <summary>No se encontró ningún nodo.</summary>
    public const string ProxmoxNoListoNingunNodo = "proxmox-no-nodes";

    public const string FaltaElCertKeyDeNetScaler = "netscaler-certkey-missing";
    public const string CertKeyDeNetScalerNoExiste = "netscaler-certkey-does-not-exist";
    public const string CambioDeDominioRechazadoEnNetScaler = "netscaler-domain-check-rejected";
    public const string GuardadoDeNetScalerFallo = "netscaler-config-save-failed";
    public const string FaltaElTrustpointDeCisco = "cisco-trustpoint-missing";
    public const string TrustpointDeCiscoNoExiste = "cisco-trustpoint-does-not-exist";
    public const string ClaveDemasiadoGrandeParaCisco = "cisco-key-too-large";
    public const string SobreDemasiadoGrandeParaIos = "cisco-ios-envelope-too-large";
    public const string TrustpointDeCaDeCiscoEnUso = "cisco-ca-trustpoint-in-use";
    public const string ComandoRechazadoPorCisco = "cisco-command-rejected";
    public const string GuardadoDeCiscoFallo = "cisco-config-save-failed";
    public const string CiscoPideCambiarLaContrasena = "cisco-password-change-required";

    /// <summary>El equipo no identifica qué trustpoint se sirve.</summary>
    public const string CiscoNoSeSabeQueTrustpointSeSirve = "cisco-served-trustpoint-unknown";

    /// <summary>
    /// The certificate-name and path tokens below come before any device-specific token. They are
    /// plain keys with no suffix.
    /// </summary>
    public const string CertificadoSinNombre = "certificate-has-no-name";
    public const string NombreNoUsableComoArchivo = "certificate-name-not-a-filename";
    public const string RutaDeLlaveFaltante = "key-path-missing";
    public const string RutaDeCertificadoFaltante = "cert-path-missing";
    public const string RutaDelSitioNoPermitida = "site-path-not-allowed";
    public const string NombreDeSitioNoValido = "site-name-not-valid";

    /// <summary>Ese satélite es demasiado viejo para las rutas del sitio.</summary>
    public const string SatelliteSinRutasDelSitio = "satellite-too-old-for-site-paths";

    /// <summary>Ese satélite no sabe escuchar en IPv6 y no crea el endpoint v6 de un sitio nuevo.</summary>
    public const string SatelliteSinSitioIpv6 = "satellite-too-old-for-ipv6-site";

    /// <summary>Ese satélite es demasiado viejo para copiar el sitio HTTP.</summary>
    public const string SatelliteSinCopiaDelSitioHttp = "satellite-too-old-for-http-site-copy";

    /// <summary>Ese satélite no sabe fijar la ubicación del sitio.</summary>
    public const string SatelliteSinUbicacionDelSitio = "satellite-too-old-for-site-location";

    /// <summary>La ubicación del sitio no es válida.</summary>
    public const string UbicacionDelSitioNoValida = "site-location-not-valid";

    /// <summary>El secret existe, pero no es un secret de certificado TLS.</summary>
    public const string SecretDeKubernetesNoEsTls = "kubernetes-secret-not-tls";

    /// <summary>La política existe, pero nadie la instala en un gateway.</summary>
    public const string PaqueteDeCheckPointSinElGateway = "checkpoint-package-without-gateway";

    /// <summary>El sitio ya no se administra.</summary>
    public const string SitioDejadoDeAdministrar = "site-no-longer-managed";
    public const string SitioDeNubeNoDeclarado = "cloud-site-not-declared";

    public const string CadenaSinIntermedio = "chain-intermediate-missing";
    public const string CadenaQueNoCorresponde = "chain-does-not-match-certificate";
    public const string CadenaConIntermedioVencido = "chain-intermediate-expired";
    public const string CadenaConFirmaNoVerificable = "chain-signature-algorithm-unsupported";
    public const string NombreCanonicoVacio = "canonical-name-empty";
    public const string DirectorioCanonicoNoCreado = "canonical-directory-not-created";
    public const string ComandoNoArranco = "command-could-not-start";
    public const string ComandoFallo = "command-failed";
    public const string SshSinCredencial = "ssh-without-credential";
    public const string PreparacionRemotaFallo = "remote-staging-failed";
    public const string PreparacionRemotaNoAbsoluta = "remote-staging-not-absolute";
    public const string EscrituraRemotaFallo = "remote-write-failed";
    public const string LecturaRemotaFallo = "remote-read-failed";
    public const string RutaCompartidaConOtroSitio = "path-shared-with-uncovered-site";
    public const string ConciliacionSuperada = "reconciliation-superseded";
    public const string ConciliacionVeOtroCertificado = "reconciliation-saw-another-certificate";
    public const string ConciliacionSinCierre = "reconciliation-did-not-finish";
    public const string ConciliacionSinSonda = "reconciliation-not-probed";
    public const string SatelliteDemasiadoViejo = "satellite-too-old-for-target";
    public const string DestinoSinCambios = "target-not-modified";
    public const string ProxmoxRechazoElCertificado = "proxmox-cert-rejected";
    public const string PermisosDeProxmoxInsuficientes = "proxmox-permission-denied";

    /// <summary>No hubo vuelta atrás automática.</summary>
    public const string ProxmoxSinRollback = "proxmox-no-automatic-rollback";

    /// <summary>El usuario de la API no tiene permiso sobre el dominio.</summary>
    public const string CpanelPermissionDenied = "cpanel-permission-denied";

    /// <summary>UAPI rechazó el certificado.</summary>
    public const string CpanelCertificateRejected = "cpanel-cert-rejected";

    /// <summary>WHM devolvió un <c>error</c> sin código de que tengamos tratamiento.</summary>
    public const string CpanelApiError = "cpanel-api-error";

    /// <summary>No quedaron cert/key con que revertir.</summary>
    public const string CpanelBackupUnavailable = "cpanel-backup-unavailable";

    /// <summary>El respaldo tomado antes de instalar se perdió o nunca se obtuvo; el dominio quedó con el nuevo.</summary>
    public const string CpanelRollbackBackupLost = "cpanel-rollback-backup-lost";

    /// <summary>El certificado instalado fue reemplazado.</summary>
    public const string CpanelInstalledCertificateReplaced = "cpanel-installed-cert-replaced";

    /// <summary>El dominio del sitio no es válido.</summary>
    public const string CpanelInvalidSiteDomain = "cpanel-invalid-site-domain";

    /// <summary>El host de gestión no es válido.</summary>
    public const string CpanelInvalidManagementHost = "cpanel-invalid-management-host";

    /// <summary>El dominio no quedó excluido de AutoSSL.</summary>
    public const string CpanelAutoSslSinExcluir = "cpanel-autossl-not-excluded";

    /// <summary>El dominio quedó excluido de AutoSSL.</summary>
    public const string CpanelAutoSslExcluidoPorOrbit = "cpanel-autossl-excluded";

    /// <summary>El dominio volvió a AutoSSL.</summary>
    public const string CpanelAutoSslIncluidoOtraVez = "cpanel-autossl-included";

    /// <summary>El host no está permitido.</summary>
    public const string CpanelCuentaFueraDeLaRegla = "cpanel-cloud-host-not-allowed";

    /// <summary>La conexión al WHM no presentó un certificado de confianza.</summary>
    public const string CpanelCertificadoSinConfianza = "cpanel-untrusted-cert";

    /// <summary>Le pega al token la huella del certificado.</summary>
    public static string CpanelCertificadoSinConfianzaCon(string huella)
        => ConLaHuellaEntera(CpanelCertificadoSinConfianza, huella);

    /// <summary>
    /// Le pega al token la huella normalizada: solo dígitos hexadecimales, en mayúsculas
    /// y acotada a 64 caracteres.
    /// </summary>
    public static string ConLaHuellaEntera(string token, string huella)
    {
        // The thumbprint is filtered to hex digits. A null thumbprint is treated as empty instead
        // of throwing.
        var normalizada = new List<char>();
        normalizada.AddRange((huella ?? string.Empty).Where(Uri.IsHexDigit));
        // Upper-casing happens after filtering. Uri.IsHexDigit accepts both cases, so lowercase
        // input survives the filter.
        var pegada = new string([.. normalizada]).ToUpperInvariant();
        // An empty thumbprint, or one with no hex digit, returns the bare token with no "=" at
        // all.
        if (pegada.Length == 0) return token;
        // At most 64 hex characters are kept, and anything past that is cut. For example, 70 hex
        // digits publish only their first 64.
        var acotada = pegada.Length <= 64 ? pegada : pegada[..64];
        return token + "=" + acotada;
    }

    /// <summary>
    /// The Plesk tokens are plain keys with no suffix helpers.
    /// </summary>
    public const string PleskHostDeGestionNoValido = "plesk-invalid-management-host";

    public const string PleskCredencialesRechazadas = "plesk-credentials-rejected";

    public const string PleskSinPermiso = "plesk-permission-denied";

    public const string PleskDominioNoValido = "plesk-invalid-site-domain";
    public const string PleskDominioNoEncontrado = "plesk-domain-not-found";
    public const string PleskSslApagado = "plesk-ssl-off";
    public const string PleskHostingNoReconocido = "plesk-hosting-unknown";
    /// <summary>
    /// This token is distinct from CerberusRespaldoNoEntra, so each product reports its own
    /// backup-name length limit.
    /// </summary>
    public const string PleskRespaldoNoEntra = "plesk-backup-name-too-long";
    public const string PleskSinSuscripciones = "plesk-no-subscriptions";
    public const string PleskRollbackDejaElNuevo = "plesk-rollback-kept-new";
    public const string PleskCertificadoRechazado = "plesk-cert-rejected";
    public const string PleskApiError = "plesk-api-error";

    /// <summary>No se encontró el servicio.</summary>
    public const string CerberusServicioNoEncontrado = "cerberus-service-not-found";

    /// <summary>Hay varios servicios con el mismo nombre — no se decide entre ellos.</summary>
    public const string CerberusVariosServicios = "cerberus-several-services";

    /// <summary>El servicio no está corriendo.</summary>
    public const string CerberusServicioDetenido = "cerberus-service-stopped";

    /// <summary>El nombre del respaldo es demasiado largo.</summary>
    public const string CerberusRespaldoNoEntra = "cerberus-backup-too-long";

    /// <summary>El respaldo pertenece a otra estrategia.</summary>
    public const string CerberusRespaldoDeOtraEstrategia = "cerberus-backup-other-strategy";

    /// <summary>Los minutos del bloqueo forman parte de la clave; nunca menos de uno.</summary>
    public static string CerberusIpBloqueadaPor(int minutos)
        => $"{CerberusIpBloqueada}={Math.Max(minutos, 1)}";

    /// <summary>
    /// CerberusIpBloqueadaPor above appends minutes clamped to at least 1. For example, 0 or -3
    /// both give "cerberus-satellite-ip-blocked=1". A const may be referenced before its
    /// declaration in the same class.
    /// </summary>
    public const string CerberusIpBloqueada = "cerberus-satellite-ip-blocked";

    /// <summary>Los segundos de sondas gastados forman parte de la clave; nunca menos de uno.</summary>
    public static string CerberusSondasAgotadasPor(int segundos)
        => $"{CerberusSondasAgotadas}={Math.Max(segundos, 1)}";

    /// <summary>
    /// CerberusSondasAgotadasPor above clamps seconds to at least 1 in the same way. For example, 0
    /// gives "=1" and 45 gives "=45".
    /// </summary>
    public const string CerberusSondasAgotadas = "cerberus-probe-budget-spent";

    /// <summary>El límite forma parte de la clave; nunca negativo.</summary>
    public static string CerberusReglasEstrictasCon(int limite)
        => $"{CerberusReglasEstrictas}={Math.Max(limite, 0)}";

    /// <summary>
    /// CerberusReglasEstrictasCon above clamps only at 0, so a limit of 0 is published as-is and -2
    /// becomes "=0".
    /// </summary>
    public const string CerberusReglasEstrictas = "cerberus-rules-too-strict";
    public const string CerberusIpNoPermitida = "cerberus-satellite-ip-not-allowed";
    public const string VCenterSinCadena = "vcenter-chain-required";
    public const string VCenterRechazoElCertificado = "vcenter-cert-manager-rejected";
    public const string VCenterSinRollback = "vcenter-no-automatic-rollback";
    public const string NingunIngressUsaElSecret = "k8s-no-ingress-uses-secret";
    public const string ElIngressNoCubreElHost = "k8s-ingress-host-not-covered";
    public const string ElSecretCambioMientrasTanto = "k8s-secret-conflict";

    public const string PermisosDeKubernetesInsuficientes = "k8s-rbac-forbidden";

    /// <summary>
    /// Of the two helpers below, the first appends the single rejected code verbatim, with no
    /// filtering. The second concatenates all missing codes with no separator. For example, "get"
    /// and "list" give "k8s-rbac-missing=getlist". An empty sequence gives "k8s-rbac-missing=" with
    /// nothing after the '='.
    /// </summary>
    public const string KubernetesNoPuedeBorrarElSecret = "k8s-rbac-cannot-delete-secret";

    /// <summary>El código rechazado forma parte de la clave.</summary>
    public static string PermisosDeKubernetesInsuficientesEn(string codigo)
        => PermisosDeKubernetesInsuficientes + "=" + codigo;

    /// <summary>La lista de códigos que faltan forma parte de la clave.</summary>
    public static string FaltanPermisosDeKubernetesEn(IEnumerable<string> codigos)
        => "k8s-rbac-missing=" + string.Concat(codigos);
    public const string IisNoInstalado = "iis-not-installed";
    public const string BindingDeIisCompartido = "iis-shared-binding";
    public const string VecinoDeIisSinSni = "iis-neighbor-binding-without-sni";

    /// <summary>Otro binding cambió entre la captura y el intento de vuelta.</summary>
    public const string OtroBindingDeIisCambio = "iis-other-binding-changed";
    /// <summary>
    /// This token pairs with OtroBindingDeIisCambio. One means the neighbouring binding changed
    /// before restore. This one means it was not put back.
    /// </summary>
    public const string OtroBindingDeIisSinVolver = "iis-other-binding-not-restored";
    public const string EksApiServerNotPublic = "eks-api-server-not-public";

    public const string CheckPointSinCredencial = "checkpoint-no-credential";
    public const string CheckPointLoginRechazado = "checkpoint-login-rejected";

    public const string CheckPointGatewayNoExiste = "checkpoint-gateway-not-found";
    public const string CheckPointObjetoBloqueado = "checkpoint-object-locked";

    public const string PermisosDeCheckPointInsuficientes = "checkpoint-permission-denied";
    public const string CheckPointRechazoElCertificado = "checkpoint-cert-rejected";

    public const string GestionDeCheckPointNoLista = "checkpoint-management-not-ready";
    public const string CheckPointSinPortalActivo = "checkpoint-no-active-portal";
    public const string CheckPointTareaSinIdentificador = "checkpoint-task-without-id";
    public const string CheckPointPoliticaParcial = "checkpoint-policy-partially-installed";
    public const string CheckPointPoliticaFallo = "checkpoint-policy-install-failed";
    public const string CheckPointTareaSinTerminar = "checkpoint-task-timeout";
    public const string CheckPointPoliticaSinInstalar = "checkpoint-policy-not-installed";
    public const string CheckPointSinRollback = "checkpoint-no-automatic-rollback";

    public const string JuniperNoCargoElCertificado = "juniper-certificate-load-failed";
    public const string JuniperConfiguracionTomada = "juniper-candidate-locked";
    public const string JuniperCommitSinConfirmar = "juniper-commit-not-confirmed";
    /// <summary>
    /// The Juniper tokens distinguish a rejected load, a locked candidate and an unconfirmed
    /// commit, so each can be shown separately.
    /// </summary>
    public const string PermisosDeJuniperInsuficientes = "juniper-permission-denied";
    public const string JuniperSinRollback = "juniper-no-automatic-rollback";
    public const string JuniperSinHuellaDeHost = "juniper-host-key-not-pinned";
    public const string JuniperSinContrasenaPorSsh = "juniper-ssh-password-disabled";
    public const string JuniperSinSftp = "juniper-sftp-unavailable";
    public const string JuniperPromptNoReconocido = "juniper-cli-prompt-not-recognized";
    public const string JuniperDespliegueSinTerminar = "juniper-deployment-timeout";
    public const string JuniperParDeLlavesSinCertificado = "juniper-key-pair-without-certificate";
    public const string JuniperBorradoDelParRechazado = "juniper-key-pair-clear-rejected";
    public const string JuniperParSigueTrasElBorrado = "juniper-key-pair-persists-after-clear";
    public const string SophosAjustesIlegibles = "sophos-portal-settings-unreadable";
    public const string SophosRechazoLaPeticion = "sophos-request-rejected";
    public const string SophosApiNoPermitida = "sophos-api-ip-not-allowed";
    public const string SophosSinRollback = "sophos-no-automatic-rollback";
    public const string ReglaWafDeSophosNoExiste = "sophos-waf-rule-not-found";
    public const string ReglaDeSophosNoEsWaf = "sophos-rule-not-waf";
    public const string ReglaWafDeSophosSinHttps = "sophos-waf-rule-not-https";

    /// <summary>Zimbra exige la cadena del certificado.</summary>
    public const string ZimbraSinCadena = "zimbra-chain-required";

    /// <summary>zmcertmgr rechazó el cert o la llave.</summary>
    public const string ZimbraRechazoElCertificado = "zimbra-zmcertmgr-rejected";

    /// <summary>No hubo vuelta atrás automática.</summary>
    public const string ZimbraSinRollback = "zimbra-no-automatic-rollback";

    /// <summary>La cuenta no pudo pasar a ser el usuario zimbra.</summary>
    public const string ZimbraCuentaSinAcceso = "zimbra-account-cannot-become-zimbra";

    /// <summary>El comando no respondió a tiempo.</summary>
    public const string ZimbraSinRespuesta = "zimbra-command-timeout";
    /// <summary>
    /// This token and the one below cover two conditions found on the keystore location: the
    /// keystore is a link, or its directory is writable.
    /// </summary>
    public const string KeystoreDeTomcatEsUnEnlace = "tomcat-keystore-is-a-link";

    public const string DirectorioDelKeystoreDeTomcatAbierto = "tomcat-keystore-dir-writable";
    public const string DockerSinAcceso = "docker-not-accessible";
    public const string ContenedorNoEncontrado = "docker-container-not-found";
    public const string ContenedorDetenido = "docker-container-not-running";
    public const string RutaNoMontadaEnElContenedor = "docker-path-not-mounted";

    /// <summary>El contenedor monta un archivo suelto, no un directorio.</summary>
    public const string ArchivoSueltoEnElContenedor = "docker-single-file-mount";
    public const string ContenedorSinRutas = "docker-paths-required";
    public const string ContenedorNoLeeElArchivo = "docker-file-not-readable";

    public const string WinRmNoAdmiteEsto = "winrm-not-supported-here";

    /// <summary>Al destino de Windows le falta un campo: sin host, usuario o contraseña no hay a dónde ir.</summary>
    public const string WinRmConexionIncompleta = "winrm-connection-incomplete";

    /// <summary>La ruta de Windows no es válida.</summary>
    public const string RutaDeWindowsNoValida = "windows-path-not-valid";
    public const string DirectorioDelKeystoreNoExiste = "tomcat-keystore-dir-missing";

    public const string WinRmComandoInexistente = "winrm-command-not-found";
    public const string WinRmServicioInexistente = "winrm-apache-service-not-found";

    /// <summary>
    /// Each Windows path token reports a different condition found on the path: a reparse point, a
    /// writable directory, or a place that could not be read.
    /// </summary>
    public const string PuntoDeReanalisisEnWindows = "windows-path-is-reparse-point";

    public const string DirectorioAbiertoEnWindows = "windows-dir-writable";

    public const string LugarIlegibleEnWindows = "windows-place-unreadable";
    public const string SinZmdomaincertmgr = "zimbra-no-zmdomaincertmgr";
    public const string DominioDeZimbraNoExiste = "zimbra-domain-not-found";
    public const string DominioDeZimbraSinElNombreDelSitio = "zimbra-domain-without-site-name";
    public const string SniDeZimbraApagado = "zimbra-sni-not-enabled";

    /// <summary>El certificado se importó en el almacén pero nadie lo sirve.</summary>
    public const string ImportadoYNadieLoSirve = "imported-in-store-and-not-served";
    public const string SanDistintoEnElAlmacen = "san-differs-from-store";
    public const string VariosCertificadosDeNubeCubrenElHost = "cloud-multiple-certs-cover-host";
    public const string VariosCertificadosDeNubeConElMismoNombre = "cloud-duplicate-cert-name";

    /// <summary>El plan de Cloudflare no tiene cupo para otro certificado propio.</summary>
    public const string CloudflareSinCupoDeCertificadoPropio = "cloudflare-no-custom-cert-quota";

    /// <summary>El balanceador no tiene la regla HTTPS.</summary>
    public const string ReglaHttpsDelBalanceadorNoEncontrada = "digitalocean-https-rule-not-found";

    /// <summary>CloudFront solo usa certificados de ACM en us-east-1.</summary>
    public const string CloudFrontFueraDeUsEast1 = "aws-cloudfront-region-not-us-east-1";

    /// <summary>
    /// The AWS ACM tokens cover a written ARN that is not the renewed one, and a previous ARN still
    /// attached to a listener.
    /// </summary>
    public const string ArnEscritoNoEsElQueSeRenueva = "aws-acm-written-arn-not-renewed";

    /// <summary>El ARN anterior sigue en un listener.</summary>
    public const string ArnAnteriorSigueEnElListener = "aws-acm-previous-arn-left-on-listener";
    public const string RolDeAwsSinIdentidadDeOrbit = "aws-role-orbit-identity-missing";
    public const string RolDeAwsSinExternalId = "aws-role-without-external-id";
    public const string CuentaDeAwsIncompleta = "aws-account-credential-incomplete";
    public const string IdentidadDeOrbitNoCoincide = "aws-orbit-identity-mismatch";
    public const string TipoDeLlaveSinComparar = "aws-acm-key-type-not-checked";

    /// <summary>No se pudo leer el listener.</summary>
    public const string ListenerSinLeer = "aws-elb-listener-not-readable";

    /// <summary>El certificado por omisión no se cambió.</summary>
    public const string PorOmisionSinCambiar = "aws-elb-default-not-changed";
    public const string MapaDemasiadoGrande = "gcp-map-too-many-entries";
    public const string ListenerDeOciCambioAlrededor = "oci-listener-changed-meanwhile";

    public const string TipoDeLlaveDistintoEnAcm = "aws-acm-key-type-changed";
    public const string EntradaDelMapaAjena = "gcp-map-entry-not-orbit";
    public const string ListenerDeOciNoEncontrado = "oci-listener-not-found";
    public const string PoliticaWaasNoEncontrada = "oci-waas-policy-not-found";
    public const string PoliticaWaasConDominioSinCubrir = "oci-waas-policy-domain-not-covered";
    public const string PoliticaWaasConOtroCertificado = "oci-waas-policy-other-certificate";
    public const string CambioDeWaasFallido = "oci-waas-change-failed";
    public const string WaasPublicando = "oci-waas-publishing";
    public const string ListenerDeOciSinTls = "oci-listener-without-tls";

    public const string CertificadoDeLaZonaAdoptado = "cloudflare-zone-certificate-adopted";
    public const string CertificadoDeNubeNoEsElSubido = "cloud-cert-is-not-the-uploaded-one";
    public const string CertificadoDeNubeNoActivo = "cloud-cert-not-active";
    public const string NubeConservaElNuevo = "cloud-rollback-kept-new";
    public const string FalloDeLaApiDeLaNube = "cloud-api-failed";
    public const string ApiDeLaNubeInalcanzable = "cloud-api-unreachable";
    public const string CommonNameDistintoEnElAlmacen = "cn-differs-from-store";

    /// <summary>El certificado de la nube está en un estado inutilizable.</summary>
    public const string CertificadoDeNubeInutilizable = "cloud-cert-unusable-state";
    public const string CertificadoDeNubeNoCubreElSitio = "cloud-cert-does-not-cover-site";
    public const string ImpervaReseteoElHttp2 = "imperva-http2-setting-reset";

    /// <summary>
    /// La huella con que se identifica al certificado viaja en el mensaje, recortada a este largo.
    /// </summary>
    private const int LargoDeLaHuella = 16;

    /// <summary>Le pega al token la huella recortada y en mayúsculas, para que el panel pueda mostrar cuál mira.</summary>
    public static string CertificadoDeNubeNoEsElSubidoCon(string huellaEncontrada)
    {
        // Any ASCII letter or digit is kept, not only hex digits. Separators such as ':' are
        // dropped.
        var soloLetrasYDigitos = new List<char>();
        soloLetrasYDigitos.AddRange((huellaEncontrada ?? string.Empty).Where(char.IsAsciiLetterOrDigit));
        var huella = new string([.. soloLetrasYDigitos]);
        // With nothing left after filtering, the bare token is returned with no "=".
        if (huella.Length == 0) return CertificadoDeNubeNoEsElSubido;
        // At most 16 characters are kept, and upper-casing happens after the cut. For example,
        // "aa:bb:cc:dd:ee:ff:00:11:22" gives "=AABBCCDDEEFF0011".
        var recortada = huella.Length <= LargoDeLaHuella ? huella : huella[..LargoDeLaHuella];
        return CertificadoDeNubeNoEsElSubido + "=" + recortada.ToUpperInvariant();
    }
}
