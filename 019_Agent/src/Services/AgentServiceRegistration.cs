using Agent.Handlers;
using Agent.Installers.DigitalOcean;
using Agent.Installers.FileReload;
using Agent.Installers.Generic;
using Agent.Installers.Plesk;
using Agent.Installers.Tomcat;
using Agent.Remote;
using Agent.Remote.WsMan;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Agent.Services;

/// <summary>
/// El único lugar que arma los servicios del agente: el vault, la identidad, cada instalador como
/// <see cref="ITargetInstaller"/>, los handlers y el despachador. El servicio y las pruebas usan este
/// mismo método, así una prueba corre el trabajo como lo une el programa.
/// </summary>
public static class AgentServiceRegistration
{
    public static IServiceCollection AddAgent(this IServiceCollection services, AgentOptions options)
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

        // Instaladores y descubridores: leen el vault a través del préstamo que abre cada handler.
        // cPanel no se registra: su ICpanelWhmClient no tiene implementación en el repositorio.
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
        services.AddSingleton<IPleskClient>(_ => new PleskClient());
        services.AddSingleton<ITargetInstaller, PleskTargetInstaller>();
        services.AddSingleton<ITargetDiscoverer, PleskTargetDiscoverer>();

        services.AddSingleton<IAgentCommandHandler, AgentCommandDispatcher>();
        return services;
    }
}
