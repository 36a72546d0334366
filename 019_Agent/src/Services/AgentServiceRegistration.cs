using Agent.Challenges;
using Agent.Discovery;
using Agent.Handlers;
using Agent.Hypervisors;
using Agent.Installers.CheckPoint;
using Agent.Installers.Cpanel;
using Agent.Installers.Cerberus;
using Agent.Installers.Cisco;
using Agent.Installers.DigitalOcean;
using Agent.Installers.F5;
using Agent.Installers.FileReload;
using Agent.Installers.Fortinet;
using Agent.Installers.FortiWeb;
using Agent.Installers.Generic;
using Agent.Installers.Iis;
using Agent.Installers.Kubernetes;
using Agent.Installers.NetScaler;
using Agent.Installers.PaloAlto;
using Agent.Installers.Plesk;
using Agent.Installers.Proxmox;
using Agent.Installers.Sophos;
using Agent.Installers.SqlServer;
using Agent.Installers.Tomcat;
using Agent.Remote;
using Agent.Remote.WsMan;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// El único lugar que arma los servicios del agente: el vault, la identidad, cada instalador como
/// <see cref="ITargetInstaller"/>, los handlers y el despachador. El servicio y las pruebas usan este
/// mismo método, así una prueba corre el trabajo como lo une el programa.
/// </summary>
public static class AgentServiceRegistration
{
    /// <param name="runtimeConfigurationPath">El archivo de <c>--runtime-config</c>, que reescribe <c>setTransport</c>; sin él, se niega.</param>
    public static IServiceCollection AddAgent(this IServiceCollection services, AgentOptions options, string? runtimeConfigurationPath = null)
    {
        services.AddLogging();
        services.AddSingleton<ISecretStore>(_ => AgentSecretStoreFactory.Create(options.VaultDirectory));
        services.AddSingleton(sp => new AgentIdentityStore(sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<AgentEpisodeEndSignal>();
        services.AddSingleton<AgentRuntimeSecurityContext>();
        services.AddSingleton<AgentCredentialKeyStore>();
        services.AddSingleton<AgentCredentialEnvelopeProcessor>();

        // El servicio: comandos firmados por la cola sin conexión (y el envío directo del hub).
        services.AddSingleton(options);
        services.AddSingleton(options.OfflineQueue ?? new AgentOfflineQueueClientOptions());
        services.AddSingleton<AgentMessageSigningKey>();
        services.AddSingleton<AgentCommandGates>();
        services.AddSingleton<AgentSignedCommandProcessor>();
        services.AddSingleton<AgentOfflineQueueStore>();
        services.AddSingleton<AgentOfflineQueueSynchronizer>();
        services.AddHostedService<AgentService>();

        // Handlers.
        services.AddSingleton<ForgetTargetConnectionHandler>();
        services.AddSingleton<ForgetPendingKeyHandler>();
        services.AddSingleton(sp => new AdoptIdentityKeyHandler(
            sp.GetRequiredService<AgentIdentityStore>(),
            sp.GetRequiredService<AgentEpisodeEndSignal>().Request,
            sp.GetRequiredService<ILogger<AdoptIdentityKeyHandler>>()));
        services.AddSingleton<GenerateCsrHandler>();
        services.AddSingleton<StoreTargetConnectionHandler>();
        services.AddSingleton<ProposeIdentityKeyHandler>();
        services.AddSingleton<DeployCertificateHandler>();
        services.AddSingleton<TestTargetConnectionHandler>();
        services.AddSingleton<DiscoverTargetHandler>();
        services.AddSingleton<EnumerateTargetEndpointsHandler>();
        services.AddSingleton<ReleaseSiteHandler>();
        services.AddSingleton<AgentTransportTrials>();
        services.AddSingleton(sp => new SetTransportHandler(options, runtimeConfigurationPath, sp.GetRequiredService<AgentTransportTrials>(),
            sp.GetRequiredService<AgentEpisodeEndSignal>(), sp.GetRequiredService<ILogger<SetTransportHandler>>()));
        services.AddSingleton<IEndpointScanner, TlsEndpointScanner>();
        services.AddSingleton<ScanEndpointsHandler>();
        services.AddSingleton<IHttpChallengeWriter, HttpChallengeFileWriter>();
        services.AddSingleton<PublishHttpChallengeHandler>();
        // Hyper-V fuera de Windows va por WS-Man.
        services.TryAddSingleton<IWsManExecutorFactory, WsManExecutorFactory>();
        services.AddHypervisorClients(OperatingSystem.IsWindows());
        services.AddSingleton<EnumerateVmsHandler>();
        // Re-perfilado: el paquete verificado va a su slot; la bomba del servicio reporta cómo terminó su activación.
        services.AddSingleton(new ReprofileStagingOptions(
            Path.Combine(Path.GetDirectoryName(AgentSecretStoreFactory.ResolveVaultDirectory(options.VaultDirectory))!, "reprofile")));
        services.AddSingleton(new ReprofileActivationOptions(options.ReprofileLaunchGrace));
        services.AddSingleton<ReprofileActivationLauncher>();
        services.AddSingleton<ReprofileActivator>();
        services.AddSingleton<ReprofileActivationPump>();
        services.AddSingleton<IReprofilePackageSource, HttpReprofilePackageSource>();
        services.AddSingleton<ReprofilePackageHandler>();
        services.AddSingleton<AdCsHandler>();

        // Instaladores y descubridores: leen el vault a través del préstamo que abre cada handler.
        services.AddSingleton<SecretLeaseBroker>();
        services.AddSingleton<IPluginVault>(sp => sp.GetRequiredService<SecretLeaseBroker>());
        services.AddSingleton<ITargetInstaller>(sp => new GenericScriptTargetInstaller(new GenericScriptOps(), sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<ITargetInstaller>(sp => new DigitalOceanTargetInstaller(new DigitalOceanClient(), sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<ITargetInstaller>(sp => new TomcatTargetInstaller(
            new TomcatKeystoreOpsFactory(new SshRemoteExecutorFactory(), new WsManExecutorFactory()), sp.GetRequiredService<IPluginVault>()));
        // FileReload, una vez por producto: Apache, Nginx y HAProxy.
        foreach (var producto in new[] { "Apache", "Nginx", "HAProxy" })
            services.AddSingleton<ITargetInstaller>(sp => new FileReloadTargetInstaller(producto,
                new FileReloadOpsFactory(new SshRemoteExecutorFactory(), new WsManExecutorFactory()), sp.GetRequiredService<IPluginVault>()));
        // IIS: local por Microsoft.Web.Administration, o por WinRM.
        services.AddSingleton<ITargetInstaller>(sp => new IisTargetInstaller(
            new IisOpsFactory(new IisSiteManager(), new WsManExecutorFactory()), sp.GetRequiredService<IPluginVault>()));
        // SQL Server y Cerberus: por WinRM al Windows que los aloja.
        services.AddSingleton<ITargetInstaller>(sp => new SqlServerTargetInstaller(
            new SqlServerOpsFactory(new WsManExecutorFactory()), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetInstaller>(sp => new CerberusTargetInstaller(
            new CerberusOpsFactory(new WsManExecutorFactory()), new AplicacionPorArchivos(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<IPleskClient>(_ => new PleskClient());
        services.AddSingleton<ITargetInstaller, PleskTargetInstaller>();
        services.AddSingleton<ITargetDiscoverer, PleskTargetDiscoverer>();
        // cPanel/WHM: el único ISiteReleaser, así que releaseSite pasa por él.
        services.AddSingleton<ICpanelWhmClient>(_ => new CpanelWhmClient());
        services.AddSingleton<ITargetInstaller>(sp => new CpanelTargetInstaller(sp.GetRequiredService<ICpanelWhmClient>(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer, CpanelTargetDiscoverer>();
        // Sophos y NetScaler despliegan; Kubernetes, F5 y FortiWeb solo descubren (no hay instalador suyo en esta versión).
        services.AddSingleton<ISophosClient>(_ => new SophosClient());
        services.AddSingleton<ITargetInstaller>(sp => new SophosTargetInstaller(sp.GetRequiredService<ISophosClient>(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer>(sp => new SophosTargetDiscoverer(sp.GetRequiredService<ISophosClient>(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetInstaller>(sp => new NetScalerTargetInstaller(new NetScalerNitroClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer>(sp => new KubernetesTargetDiscoverer(new KubernetesClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer>(sp => new F5TargetDiscoverer(new F5IControlClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer>(sp => new FortiWebTargetDiscoverer(new FortiWebClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetInstaller>(sp => new CheckPointTargetInstaller(new CheckPointClient(), sp.GetRequiredService<IPluginVault>()));
        // Cisco ASA e IOS-XE: por el CLI, una sesión SSH por operación.
        services.AddSingleton<ITargetInstaller>(sp => new CiscoAsaTargetInstaller(new CiscoSshClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetInstaller>(sp => new CiscoIosTargetInstaller(new CiscoIosCliClient(), sp.GetRequiredService<IPluginVault>()));
        // Proxmox, PAN-OS y FortiGate: cada pedido fija la gestión a la huella de la conexión que lleva (PAN-OS
        // la cambia a la hoja nueva si la gestión reinicia con ella).
        services.AddSingleton<ITargetInstaller>(sp => new ProxmoxTargetInstaller(new ProxmoxClient(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetInstaller>(sp => new PaloAltoTargetInstaller(
            new PanOsClient(c => ManagementTlsPinning.CreateHandler(c.ManagementCertThumbprint, "paloalto:" + c.Host)), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<IFortiGateClient>(_ => new FortiGateClient());
        services.AddSingleton<ITargetInstaller>(sp => new FortiGateTargetInstaller(sp.GetRequiredService<IFortiGateClient>(), sp.GetRequiredService<IPluginVault>()));
        services.AddSingleton<ITargetDiscoverer>(sp => new FortiGateTargetDiscoverer(sp.GetRequiredService<IFortiGateClient>(), sp.GetRequiredService<IPluginVault>()));

        services.AddSingleton<IAgentCommandHandler, AgentCommandDispatcher>();
        return services;
    }
}
