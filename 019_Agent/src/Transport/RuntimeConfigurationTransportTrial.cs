using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>
/// A <c>setTransport</c> change as a trial: the runtime configuration is rewritten with the new <c>Agent:TransportMode</c>
/// and <c>Agent:Relays</c> (the rest of the file as it was), the previous file kept beside it as <c>&lt;file&gt;.previous</c>,
/// and the service's options take the new transport for its next connection. <see cref="Commit"/> (a good reconnect
/// through it) drops the previous file; <see cref="Rollback"/> puts it back, and the previous transport in the options.
/// </summary>
public sealed class RuntimeConfigurationTransportTrial : ITransportTrial
{
    private readonly object gate = new();
    private readonly string path;
    private readonly AgentOptions options;
    private readonly (string Mode, List<AgentRelayTarget> Relays) previous;

    private RuntimeConfigurationTransportTrial(string path, AgentOptions options)
    {
        this.path = path;
        this.options = options;
        previous = (options.TransportMode, options.Relays);
    }

    public static string PreviousFileOf(string runtimeConfigurationPath) => runtimeConfigurationPath + ".previous";

    /// <summary>
    /// At the service's start: a previous file left beside the configuration is a trial the service stopped before deciding,
    /// never confirmed, so it is put back (<see cref="RuntimeConfigurationRecovery.Restored"/>). One that is not a runtime
    /// configuration (no <c>"Agent"</c> object) is dropped and the configuration kept (<see cref="RuntimeConfigurationRecovery.BackupUnusable"/>).
    /// </summary>
    public static RuntimeConfigurationRecovery Recover(string runtimeConfigurationPath)
    {
        var previousFile = PreviousFileOf(runtimeConfigurationPath);
        if (!File.Exists(previousFile)) return RuntimeConfigurationRecovery.NotNeeded;
        bool usable;
        try { usable = JsonNode.Parse(File.ReadAllText(previousFile))?["Agent"] is JsonObject; }
        catch (JsonException) { usable = false; }
        if (!usable)
        {
            File.Delete(previousFile);
            return RuntimeConfigurationRecovery.BackupUnusable;
        }
        File.Move(previousFile, runtimeConfigurationPath, overwrite: true);
        return RuntimeConfigurationRecovery.Restored;
    }

    /// <summary>Writes the new transport (keeping the previous file) and sets it in <paramref name="options"/>.</summary>
    public static RuntimeConfigurationTransportTrial Begin(string runtimeConfigurationPath, AgentOptions options, string mode,
        IReadOnlyList<AgentRelayTarget> relays)
    {
        var trial = new RuntimeConfigurationTransportTrial(runtimeConfigurationPath, options);
        var root = JsonNode.Parse(File.ReadAllText(runtimeConfigurationPath))?.AsObject() ?? new JsonObject();
        if (root["Agent"] is not JsonObject agent) root["Agent"] = agent = new JsonObject();
        agent["TransportMode"] = mode;
        agent["Relays"] = JsonSerializer.SerializeToNode(relays);
        File.Copy(runtimeConfigurationPath, PreviousFileOf(runtimeConfigurationPath), overwrite: true);
        var temporary = runtimeConfigurationPath + ".tmp";
        File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, runtimeConfigurationPath, overwrite: true);
        options.TransportMode = mode;
        options.Relays = [.. relays];
        return trial;
    }

    public bool IsPending { get; private set; } = true;

    public event Action Committed = delegate { };

    public void Commit()
    {
        lock (gate)
        {
            if (!IsPending) return;
            File.Delete(PreviousFileOf(path));
            IsPending = false;
        }
        Committed();
    }

    public void Rollback()
    {
        lock (gate)
        {
            if (!IsPending) return;
            File.Move(PreviousFileOf(path), path, overwrite: true);
            options.TransportMode = previous.Mode;
            options.Relays = previous.Relays;
            IsPending = false;
        }
    }
}

/// <summary>The transport trial the service has yet to decide (one at a time).</summary>
public sealed class AgentTransportTrials
{
    private readonly object gate = new();
    private ITransportTrial? current;

    /// <summary>The trial still pending, or null.</summary>
    public ITransportTrial? Pending => Volatile.Read(ref current) is { IsPending: true } trial ? trial : null;

    /// <summary>Takes <paramref name="trial"/> as the pending one; false (and nothing taken) while another is pending.</summary>
    public bool TryBegin(Func<ITransportTrial> trial)
    {
        lock (gate)
        {
            if (Pending is not null) return false;
            Volatile.Write(ref current, trial());
            return true;
        }
    }
}
