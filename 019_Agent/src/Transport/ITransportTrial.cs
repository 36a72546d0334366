namespace Agent.Transport;

/// <summary>A pending transport change that is either committed or rolled back.</summary>
public interface ITransportTrial
{
    /// <summary>
    /// Committed is raised on Commit; IsPending tells whether a decision is still outstanding.
    /// </summary>
    bool IsPending { get; }

    event Action Committed;

    void Commit();

    void Rollback();
}
