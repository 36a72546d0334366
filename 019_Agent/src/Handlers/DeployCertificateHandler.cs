using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Infrastructure;

namespace Agent.Handlers;

/// <summary>
/// Despliega un certificado con el instalador del tipo de destino, dentro de un préstamo del vault:
/// respaldo, instalación, chequeo de la configuración, recarga y verificación contra lo esperado; si
/// algo de eso falla, la vuelta atrás. Cada paso queda en el resultado con su detalle de máquina
/// (<see cref="DeployStepTokens"/>, o el token del instalador), siempre con la forma de
/// <see cref="AgentStepDetailShape"/>.
/// </summary>
public sealed class DeployCertificateHandler
{
    public const string SinInstalador = "TARGET_DEPLOY_UNSUPPORTED";

    // Los nombres de los pasos.
    public const string Respaldo = "Backup";
    public const string Instalacion = "Install";
    public const string Configuracion = "ValidateConfiguration";
    public const string Recarga = "Reload";
    public const string Verificacion = "Verify";
    public const string VueltaAtras = "Rollback";
    public const string DescarteDelRespaldo = "DiscardCheckpoint";
    public const string CambiosDeLaCadena = "ChainCompletion";
    public const string NombresSinTls = "CoveredNamesWithoutTls";

    /// <summary>Cuántas veces más se mira el endpoint: después de recargar, el servidor puede tardar en volver.</summary>
    public const int ReintentosDeVerificacion = 5;
    private static readonly TimeSpan EntreVerificaciones = TimeSpan.FromSeconds(2);

    private readonly IEnumerable<ITargetInstaller> _installers;
    private readonly SecretLeaseBroker _leases;

    public DeployCertificateHandler(IEnumerable<ITargetInstaller> installers, SecretLeaseBroker leases)
    {
        _installers = installers;
        _leases = leases;
    }

    public async Task<AgentCommandResult> HandleAsync(DeployCertificateCommand cmd, CancellationToken ct)
    {
        var b = cmd.Binding;
        var installer = Destinos.Instalador(_installers, b.TargetType);
        if (installer is null)
        {
            return AgentCommandResult.Fail(SinInstalador);
        }

        // El préstamo cubre también la vuelta atrás; el presupuesto, solo el camino hacia adelante.
        using var lease = _leases.Open(b.TargetType, b.SiteName, "deploy");
        using var presupuesto = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (installer is IPresupuestoDelDespliegue conTope)
        {
            presupuesto.CancelAfter(conTope.PresupuestoDelDespliegue);
        }
        var tope = presupuesto.Token;
        var pasos = new List<AgentStepResult>();

        InstallBackup backup;
        try
        {
            backup = installer is ICertificateScopedCheckpoint porCertificado
                ? await porCertificado.BackupAsync(b, cmd.Material, tope)
                : await installer.BackupAsync(b, tope);
            pasos.Add(new(Respaldo, true));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Sin respaldo no se toca nada: no hay a qué volver.
            var token = DelCheckpoint(ex) ?? TokenDe(ex);
            pasos.Add(new(Respaldo, false, token));
            return AgentCommandResult.Fail(token, [.. pasos]);
        }

        var adoptados = new HashSet<string>(cmd.AdoptedSites ?? []);
        var fallo = await PasoAsync(pasos, Instalacion, () => installer.InstallAsync(b, cmd.Material, adoptados, tope), ct)
            ?? await ValidarAsync(installer, cmd, pasos, tope, ct)
            ?? await PasoAsync(pasos, Recarga, () => installer.ReloadAsync(b, tope), ct)
            ?? await VerificarAsync(installer, b, cmd.Expected, pasos, tope, ct);

        if (fallo is not null)
        {
            await VolverAtrasAsync(installer, b, backup, pasos, ct);
            if (pasos.Exists(p => p is { StepName: Instalacion, Success: true }))
                await CambiosDeLaCadenaAsync(installer, b, backup, pasos, ct);
            return AgentCommandResult.Fail(fallo, [.. pasos]);
        }

        await CambiosDeLaCadenaAsync(installer, b, backup, pasos, ct);
        if (installer is ICheckpointDisposer descartador)
        {
            await PasoAsync(pasos, DescarteDelRespaldo, () => descartador.DiscardCheckpointAsync(b, backup, ct), ct);
        }
        return await NombresSinTlsAsync(installer, cmd, pasos, ct);
    }

    private static async Task<string?> ValidarAsync(ITargetInstaller installer, DeployCertificateCommand cmd,
        List<AgentStepResult> pasos, CancellationToken tope, CancellationToken ct)
    {
        if (installer is not ITargetConfigurationValidator validador) return null;
        try
        {
            var chequeo = await validador.ValidateConfigurationAsync(cmd.Binding, cmd.Material, tope);
            // Un chequeo que no corrió no es un paso.
            if (!chequeo.Ran) return null;
            var detalle = chequeo.Ok ? null : Token(chequeo.Detail) ?? InstallerFailureTokens.Fallo;
            pasos.Add(new(Configuracion, chequeo.Ok, detalle));
            return detalle;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Fallo(pasos, Configuracion, ex);
        }
    }

    private static async Task<string?> VerificarAsync(ITargetInstaller installer, TargetBinding b, ExpectedCertificate expected,
        List<AgentStepResult> pasos, CancellationToken tope, CancellationToken ct)
    {
        for (var reintentos = 0; ; reintentos++)
        {
            string detalle;
            try
            {
                var visto = await installer.VerifyAsync(b, expected, tope);
                if (visto.Success)
                {
                    // El aviso del instalador (verificado contra el servidor, solo la hoja…) queda como detalle.
                    var aviso = Token(visto.Aviso);
                    pasos.Add(new(Verificacion, true, aviso is null ? null : DeployStepTokens.ConReintentos(aviso, reintentos)));
                    return null;
                }
                detalle = Token(visto.Error) ?? TlsProbeTokens.HuellaDistintaCon(visto.ServedThumbprint ?? string.Empty);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                detalle = ex is SocketException or IOException or AuthenticationException
                    ? DeployStepTokens.SinRespuestaTls
                    : TokenDe(ex);
            }

            if (reintentos < ReintentosDeVerificacion && !tope.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(EntreVerificaciones, tope);
                    continue;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }
            detalle = DeployStepTokens.ConReintentos(detalle, reintentos);
            pasos.Add(new(Verificacion, false, detalle));
            return detalle;
        }
    }

    private static async Task VolverAtrasAsync(ITargetInstaller installer, TargetBinding b, InstallBackup backup,
        List<AgentStepResult> pasos, CancellationToken ct)
    {
        try
        {
            await installer.RollbackAsync(b, backup, ct);
            var restaurado = installer is not IRollbackStateVerifier verificador
                || await verificador.IsRollbackStateRestoredAsync(b, backup, ct);
            pasos.Add(new(VueltaAtras, restaurado, restaurado ? null : DeployStepTokens.EstadoRestauradoDistinto));
        }
        catch (ElDestinoNoCambioException igual) when (!ct.IsCancellationRequested)
        {
            // El destino quedó como estaba: eso es lo restaurado.
            pasos.Add(new(VueltaAtras, true, TokenDe(igual)));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Fallo(pasos, VueltaAtras, ex);
        }
    }

    /// <summary>Los cambios de la cadena que quedaron hechos, un paso cada uno: antes del descarte del respaldo, o tras un fallo si la instalación pasó.</summary>
    private static async Task CambiosDeLaCadenaAsync(ITargetInstaller installer, TargetBinding b, InstallBackup backup,
        List<AgentStepResult> pasos, CancellationToken ct)
    {
        if (installer is not IChainCompletionReporter reportero) return;
        try
        {
            foreach (var cambio in await reportero.GetCompletedChainChangesAsync(b, backup, ct))
            {
                pasos.Add(new(CambiosDeLaCadena, true, Token(cambio)));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Fallo(pasos, CambiosDeLaCadena, ex);
        }
    }

    /// <summary>
    /// El despliegue que quedó bien, con los nombres del certificado que el destino tiene pero no sirve por
    /// TLS: un nombre de host no tiene forma de token, así que van en los datos
    /// (<c>{"CoveredNamesWithoutTls":[…]}</c>) y el paso solo lo anuncia.
    /// </summary>
    private static async Task<AgentCommandResult> NombresSinTlsAsync(ITargetInstaller installer, DeployCertificateCommand cmd,
        List<AgentStepResult> pasos, CancellationToken ct)
    {
        IReadOnlyList<string> nombres = [];
        if (installer is ICoveredNameReporter reportero)
        {
            try { nombres = await reportero.GetCoveredNamesWithoutTlsAsync(cmd.Binding, cmd.Material, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { Fallo(pasos, NombresSinTls, ex); }
        }
        if (nombres.Count == 0) return AgentCommandResult.Ok([.. pasos]);
        pasos.Add(new(NombresSinTls, true));
        return AgentCommandResult.Ok([.. pasos]) with
        {
            Data = JsonSerializer.SerializeToElement(new { CoveredNamesWithoutTls = nombres }),
        };
    }

    /// <summary>Corre un paso y lo anota; devuelve el token del fallo, o null si salió bien.</summary>
    private static async Task<string?> PasoAsync(List<AgentStepResult> pasos, string paso, Func<Task> accion, CancellationToken ct)
    {
        try
        {
            await accion();
            pasos.Add(new(paso, true));
            return null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Fallo(pasos, paso, ex);
        }
    }

    private static string Fallo(List<AgentStepResult> pasos, string paso, Exception ex)
    {
        var token = TokenDe(ex);
        pasos.Add(new(paso, false, token));
        return token;
    }

    /// <summary>
    /// El token publicable de un fallo: el del instalador si tiene forma de token; un corte que no vino de
    /// quien pidió el comando es el presupuesto que se acabó; si no, el de la clase de la excepción.
    /// </summary>
    internal static string TokenDe(Exception ex) => ex switch
    {
        TargetOperationFailedException publicado when Token(publicado.Published) is { } token => token,
        ElDestinoNoCambioException igual when Token(igual.Published) is { } token => token,
        ElRollbackDejaElNuevoException nuevo when Token(nuevo.Published) is { } token => token,
        OperationCanceledException => InstallerFailureTokens.TiempoAgotado,
        _ => InstallerFailureTokens.De(ex),
    };

    /// <summary>Un respaldo que sondea el endpoint: si no respondió, o respondió sin servir TLS.</summary>
    private static string? DelCheckpoint(Exception ex)
    {
        if (ex is not (SocketException or AuthenticationException) && ex.InnerException is not SocketException) return null;
        return TlsProbeTokens.Clasificar(ex) switch
        {
            TlsProbeTokens.HandshakeRechazado or TlsProbeTokens.ConexionCortada or TlsProbeTokens.SinCertificado
                => DeployStepTokens.CheckpointSinTlsServido,
            TlsProbeTokens.ConexionRechazada or TlsProbeTokens.TiempoAgotado or TlsProbeTokens.SinRuta or TlsProbeTokens.NombreNoResuelve
                => DeployStepTokens.CheckpointSinRespuesta,
            _ => null,
        };
    }

    private static string? Token(string? detalle) => AgentStepDetailShape.EsToken(detalle) ? detalle : null;
}
