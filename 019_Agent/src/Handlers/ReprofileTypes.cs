using ControlPlane.Core.Security;

namespace Agent.Handlers;

/// <summary>Lo que se bajó de un paquete de re-perfilado: el archivo y su firma CMS separada.</summary>
public sealed record ReprofilePackageBytes(byte[] Archive, byte[] Signature);

/// <summary>Un paquete ya verificado y dejado en su slot de staging (<see cref="StagedPath"/> es el archivo).</summary>
public sealed record StagedPackage(string StagedPath, string PluginProfile, string Version);

/// <summary>Una activación que espera su ventana de mantenimiento (<c>activation.deferred.json</c> del slot).</summary>
public sealed record ReprofileActivationDeferral(int SchemaVersion, string PluginProfile, string Version, string Runtime, DateTime NotBeforeUtc);

/// <summary>Cómo terminó una activación (<c>activation.result.json</c>, lo escribe el arnés de bash en camelCase).</summary>
public sealed record ReprofileActivationRecord(int SchemaVersion, string PluginProfile, string Version, int ExitCode, string StartedAtUtc, string FinishedAtUtc);

/// <summary>Una pasada de la bomba: desenlaces asentados y activaciones diferidas arrancadas.</summary>
public sealed record ReprofileActivationPumpResult(int Reported, int Resumed);

/// <summary>El margen que el arnés espera antes de correr el guion, para que la respuesta firmada salga antes.</summary>
public sealed record ReprofileActivationOptions(TimeSpan LaunchGrace);

/// <summary>Dónde quedan los slots de staging, uno por perfil y versión.</summary>
public sealed record ReprofileStagingOptions(string StagingRoot);

/// <summary>A dónde va el desenlace de una activación; <c>true</c> cuando el control plane lo asentó.</summary>
public interface IReprofileActivationSink
{
    Task<bool> ReportAsync(AgentReprofileActivationReport report, CancellationToken ct);
}
