using System.Net;
using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>An open transport session to the control plane.</summary>
public interface IAgentTransportSession : IAsyncDisposable
{
    /// <summary>
    /// Disposal is asynchronous; await DisposeAsync to release the session.
    /// </summary>
    IWebProxy Proxy { get; }

    Task Completion { get; }

    AgentTransportDescriptor Descriptor { get; }
}
