/*
 * Keeps commands pulled from a SignalR hub in a durable local queue, so the agent can run them and
 * hold their signed results while the hub is unreachable. AgentOfflineQueueStore keeps the whole
 * queue as one JSON document in the secret store. Each public operation takes a single semaphore,
 * loads and checks the document, changes it and writes it back whole.
 * AgentOfflineQueueSynchronizer drives each pass in order: check the clock, drain the inbox in
 * sequence order, submit stored results, then pull new leases up to the free capacity. A detected
 * clock rollback blocks running and pulling, but stored results are still submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

internal sealed class AgentOfflineQueueState
{
    /// <summary>
    /// LoadAsync rejects any stored version other than 1.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// High-water mark of observed wall-clock time; 0 means no time has been recorded yet.
    /// </summary>
    public long LastObservedUnixSeconds { get; set; }
    /// <summary>
    /// Inbox and Outbox together count against the configured Capacity, and a lease id may appear
    /// only once across both.
    /// </summary>
    public List<AgentOfflineInboxItem> Inbox { get; set; } = [];
    public List<AgentOfflineOutboxItem> Outbox { get; set; } = [];
    /// <summary>
    /// AddEvent keeps only the newest 256 entries, and LoadAsync rejects more.
    /// </summary>
    public List<AgentOfflineQueueEvent> Events { get; set; } = [];
}
internal sealed class AgentOfflineInboxItem
{
    public required AgentQueuedCommandLease Lease { get; set; }
    public long ReceivedAtUnixSeconds { get; set; }
}
internal sealed class AgentOfflineOutboxItem
{
    public required AgentQueuedResultSubmission Submission { get; set; }
    public long CompletedAtUnixSeconds { get; set; }
}
internal sealed class AgentOfflineQueueEvent
{
    public long AtUnixSeconds { get; set; }
    public Guid? MessageId { get; set; }
    public required string Code { get; set; }
}
/// <summary>
/// No state is cached in memory, so every call re-reads and re-validates the stored document.
/// </summary>
public sealed class AgentOfflineQueueStore
{
    private const string StateSecretName = "agent.offline-queue.v1";
    private readonly ISecretStore _vault;
    private readonly AgentOfflineQueueClientOptions _options;
    /// <summary>
    /// Serializes each load-modify-save cycle so concurrent callers on this instance cannot
    /// overwrite each other's changes.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public AgentOfflineQueueStore(ISecretStore vault, AgentOfflineQueueClientOptions options)
    {
        _vault = vault;
        _options = options;
    }
    /// <summary>
    /// Allows 60 seconds of backward drift. Example with a stored mark of 1000: now=930 is below
    /// 940, so a rollback event is saved and false is returned. now=950 passes but nothing is
    /// written. now=1061 moves the mark forward, so writes happen only after jumps of more than 60
    /// s.
    /// </summary>
    public async Task<bool> ObserveClockAsync(DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var current = now.ToUnixTimeSeconds();
            // With a mark of 0, the rollback check is skipped on the first observation.
            if (state.LastObservedUnixSeconds > 0 && current < state.LastObservedUnixSeconds - 60)
            {
                AddEvent(state, now, null, "CLOCK_ROLLBACK_DETECTED");
                await SaveAsync(state, ct);
                return false;
            }
            if (current > state.LastObservedUnixSeconds + 60)
            {
                state.LastObservedUnixSeconds = current;
                await SaveAsync(state, ct);
            }
            return true;
        }
        finally { gate.Release(); }
    }
    public async Task<int> AvailableSlotsAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // Example: Capacity 10, 3 inbox and 4 outbox items gives 3; the result is clamped so
            // it never goes negative.
            return Math.Max(0, _options.Capacity - state.Inbox.Count - state.Outbox.Count);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The document is saved only after the loop, so a throw for any lease in the batch discards
    /// every earlier addition from the same batch.
    /// </summary>
    public async Task AddInboxAsync(AgentQueuedCommandBatch batch, DateTimeOffset now, CancellationToken ct)
    {
        if (batch.Version != "clm-agent-offline-v1" || batch.Commands.Count > 100)
        { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_BATCH_INVALID"); }
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            foreach (var lease in batch.Commands)
            {
                if (lease.LeaseId == Guid.Empty || lease.Command.MessageId == Guid.Empty || lease.QueueExpiresAtUnixSeconds <= 0)
                { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_BATCH_INVALID"); }
                // SingleOrDefault relies on the lease-uniqueness rule that LoadAsync enforces.
                var existing = state.Inbox.SingleOrDefault(x => x.Lease.LeaseId == lease.LeaseId);
                var completed = state.Outbox.SingleOrDefault(x => x.Submission.LeaseId == lease.LeaseId);
                // A redelivered lease is accepted without change if its message id and signature
                // match. A lease already in the outbox is skipped, so a finished command is never
                // queued again.
                if (existing is not null)
                {
                    if (existing.Lease.Command.MessageId != lease.Command.MessageId || existing.Lease.Command.SignatureBase64 != lease.Command.SignatureBase64)
                    { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_LEASE_CONFLICT"); }
                }
                else if (completed is null)
                {
                    // Capacity is checked per added lease, so a batch larger than the free space
                    // fails partway and nothing from it is kept.
                    if (state.Inbox.Count + state.Outbox.Count >= _options.Capacity)
                    { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED"); }
                    state.Inbox.Add(new AgentOfflineInboxItem { Lease = lease, ReceivedAtUnixSeconds = now.ToUnixTimeSeconds() });
                    AddEvent(state, now, lease.Command.MessageId, "COMMAND_RECEIVED");
                }
            }
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }
    public async Task<AgentQueuedCommandLease?> GetNextInboxAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // Returns the lowest-sequence lease without removing it, so the same lease comes back
        // until MoveToOutboxAsync removes it.
        try { return (await LoadAsync(ct)).Inbox.OrderBy(x => x.Lease.Command.Sequence).FirstOrDefault()?.Lease; }
        finally { gate.Release(); }
    }
    public async Task MoveToOutboxAsync(Guid leaseId, SignedAgentCommandResult result, DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var item = state.Inbox.SingleOrDefault(x => x.Lease.LeaseId == leaseId)
                ?? throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_ITEM_NOT_FOUND");
            // The result must carry the leased command's message id and sequence, so a result
            // cannot be stored against a different command.
            if (item.Lease.Command.MessageId != result.MessageId || item.Lease.Command.Sequence != result.Sequence)
            { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_RESULT_BINDING_INVALID"); }
            state.Inbox.Remove(item);
            state.Outbox.Add(new AgentOfflineOutboxItem
            {
                Submission = new AgentQueuedResultSubmission("clm-agent-offline-v1", leaseId, result),
                CompletedAtUnixSeconds = now.ToUnixTimeSeconds()
            });
            AddEvent(state, now, result.MessageId, "RESULT_STORED");
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }
    public async Task<IReadOnlyList<AgentQueuedResultSubmission>> GetOutboxAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        // Results are returned oldest-completed first, which fixes the submission order.
        try { return (await LoadAsync(ct)).Outbox.OrderBy(x => x.CompletedAtUnixSeconds).Select(x => x.Submission).ToArray(); }
        finally { gate.Release(); }
    }
    public async Task AcknowledgeOutboxAsync(Guid leaseId, string eventCode, DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var item = state.Outbox.SingleOrDefault(x => x.Submission.LeaseId == leaseId);
            // An unknown lease is a no-op, so repeated acknowledgements do no harm.
            if (item is null) return;
            state.Outbox.Remove(item);
            AddEvent(state, now, item.Submission.Result.MessageId, eventCode);
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }
    public async Task RecordEventAsync(string code, Guid? messageId, DateTimeOffset now, CancellationToken ct)
    {
        // These rules match the event-code checks in LoadAsync, so a recorded event cannot make
        // the next load fail.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 80 || code.Any(c => c is '\n' or '\r'))
        { throw new ArgumentException("Local queue event code is invalid.", nameof(code)); }
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            AddEvent(state, now, messageId, code);
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// A missing secret yields a fresh empty state. Any other failure from the vault propagates.
    /// </summary>
    private async Task<AgentOfflineQueueState> LoadAsync(CancellationToken ct)
    {
        string? raw;
        try { raw = await _vault.ResolveAsync(StateSecretName, ct); }
        catch (KeyNotFoundException) { return new AgentOfflineQueueState(); }
        // 32 * 1024 * 1024 = 33,554,432 characters is the largest accepted document.
        if (raw.Length > 32 * 1024 * 1024) { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT"); }
        try
        {
            var state = JsonSerializer.Deserialize(raw, AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
            // Any structural fault, or exceeding capacity or the event limit, marks the queue
            // corrupt instead of repairing it. The last clause catches duplicate lease ids: one id
            // in both inbox and outbox gives 1 distinct id against a count of 2.
            if (state is null || state.Version != 1 || state.LastObservedUnixSeconds < 0 || state.Inbox is null || state.Outbox is null || state.Events is null || state.Inbox.Count + state.Outbox.Count > _options.Capacity || state.Events.Count > 256 ||
                state.Inbox.Any(x => x is null || x.Lease is null || x.Lease.LeaseId == Guid.Empty || x.Lease.Command is null || x.ReceivedAtUnixSeconds <= 0) ||
                state.Outbox.Any(x => x is null || x.Submission is null || x.Submission.LeaseId == Guid.Empty || x.Submission.Result is null || x.CompletedAtUnixSeconds <= 0) ||
                state.Events.Any(x => x is null || x.AtUnixSeconds <= 0 || string.IsNullOrWhiteSpace(x.Code) || x.Code.Length > 80) ||
                state.Inbox.Select(x => x.Lease.LeaseId).Concat(state.Outbox.Select(x => x.Submission.LeaseId)).Distinct().Count() != state.Inbox.Count + state.Outbox.Count)
            { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT"); }
            return state;
        }
        catch (JsonException) { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT"); }
    }
    private async Task SaveAsync(AgentOfflineQueueState state, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(state, AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
        // Uses the same size limit as LoadAsync, so a saved document can always be reloaded.
        if (json.Length > 32 * 1024 * 1024)
        { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED"); }
        await _vault.PutNamedAsync(StateSecretName, json, ct);
    }
    private static void AddEvent(AgentOfflineQueueState state, DateTimeOffset now, Guid? messageId, string code)
    {
        state.Events.Add(new AgentOfflineQueueEvent { AtUnixSeconds = now.ToUnixTimeSeconds(), MessageId = messageId, Code = code });
        // Trims the oldest entries. Example: 257 events removes the first 1.
        if (state.Events.Count > 256) state.Events.RemoveRange(0, state.Events.Count - 256);
    }
}
/// <summary>
/// Coordinates the store with the hub connection. Passes are retried in a polling loop.
/// </summary>
public sealed class AgentOfflineQueueSynchronizer
{
    private readonly AgentSignedCommandProcessor _commands;
    private readonly AgentOfflineQueueStore _store;
    private readonly AgentOfflineQueueClientOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<AgentOfflineQueueSynchronizer>? _logger;
    public AgentOfflineQueueSynchronizer(AgentSignedCommandProcessor commands, AgentOfflineQueueStore store, AgentOfflineQueueClientOptions options, Microsoft.Extensions.Logging.ILogger<AgentOfflineQueueSynchronizer>? logger = null)
    {
        _commands = commands;
        _store = store;
        _options = options;
        _logger = logger;
    }
    // Failures are non-terminal: the queue remains durable and the next poll retries.
    public async Task RunAsync(HubConnection connection, CancellationToken ct)
    {
        // Waits PollSeconds after every pass, successful or not. Cancellation during that delay
        // throws out of RunAsync rather than breaking the loop.
        while (!ct.IsCancellationRequested)
        {
            Exception? failure = null;
            try { await SynchronizeOnceAsync(connection, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { failure = ex; }
            await Task.Delay(TimeSpan.FromSeconds(_options.PollSeconds), ct);
            if (failure is not null)
            {
                _logger?.LogWarning("Offline queue synchronization will retry after exception type {ExceptionType}; payloads are redacted.", failure.GetType().FullName);
                // CancellationToken.None lets the retry event be written regardless of ct. Only
                // exception type names are logged.
                try { await _store.RecordEventAsync("SYNC_RETRY", null, DateTimeOffset.UtcNow, CancellationToken.None); }
                catch (Exception ex) { _logger?.LogError("Offline queue could not persist retry event; exception type {ExceptionType}.", ex.GetType().FullName); }
                failure = null;
            }
        }
    }
    public async Task SynchronizeOnceAsync(HubConnection connection, CancellationToken ct)
    {
        var observed = DateTimeOffset.UtcNow;
        // A false result skips local execution and pulling, but the outbox is still submitted
        // below.
        var clockSafe = await _store.ObserveClockAsync(observed, ct);
        if (clockSafe)
        {
            // Finish any persisted lease before accepting new work; the order is the canonical monotonic queue order.
            for (AgentQueuedCommandLease? lease; (lease = await _store.GetNextInboxAsync(ct)) is not null;)
            {
                // If execution or the move throws, the lease stays in the inbox and is run again
                // on the next pass.
                var result = await ExecuteWithLeaseRenewalAsync(connection, lease, ct);
                await _store.MoveToOutboxAsync(lease.LeaseId, result, DateTimeOffset.UtcNow, ct);
            }
        }
        // Offline passes end here, after local work is done.
        if (connection.State != HubConnectionState.Connected) { return; }
        foreach (var submission in await _store.GetOutboxAsync(ct))
        {
            var receipt = await connection.InvokeAsync<AgentQueuedResultReceipt>("SubmitQueuedCommandResult", submission, ct);
            // A stale-lease receipt also removes the stored result, recording that the hub must
            // redeliver the command.
            if (receipt.Accepted) await _store.AcknowledgeOutboxAsync(submission.LeaseId, "RESULT_ACKNOWLEDGED", DateTimeOffset.UtcNow, ct);
            else if (receipt.ErrorCode == "AGENT_QUEUE_LEASE_STALE") await _store.AcknowledgeOutboxAsync(submission.LeaseId, "RESULT_LEASE_STALE_REDELIVERY_REQUIRED", DateTimeOffset.UtcNow, ct);
            else throw new AgentMessageProtocolException(receipt.ErrorCode ?? "AGENT_QUEUE_RESULT_REJECTED");
        }
        if (!clockSafe) return;
        var slots = await _store.AvailableSlotsAsync(ct);
        if (slots == 0) return;
        // Requests at most the free capacity. Example: BatchSize 20 with 5 slots asks for 5.
        var batch = await connection.InvokeAsync<AgentQueuedCommandBatch>("PullQueuedCommands", Math.Min(_options.BatchSize, slots), ct);
        if (batch.Commands.Count > 0) await _store.AddInboxAsync(batch, DateTimeOffset.UtcNow, ct);
    }
    private async Task<SignedAgentCommandResult> ExecuteWithLeaseRenewalAsync(HubConnection connection, AgentQueuedCommandLease lease, CancellationToken ct)
    {
        // Linked so renewal stops both when the caller cancels and when execution finishes.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // While disconnected, the delegate returns a faulted task instead of calling the hub.
        var renewal = RenovadorDelArriendo.RenovarAsync((id, c) => connection.State == HubConnectionState.Connected
            ? connection.InvokeAsync<AgentQueuedLeaseReceipt>("RenewQueuedCommandLease", id, c)
            : Task.FromException<AgentQueuedLeaseReceipt>(new InvalidOperationException("El canal no está conectado.")),
            lease.LeaseId, TimeSpan.FromSeconds(_options.LeaseRenewalSeconds), Task.Delay, _logger, stop.Token);
        try
        {
            // Local Inbox remains execution-authoritative. Hub liveness renewal never authorizes execution or removes the work item.
            return await _commands.HandleAsync(lease.Command, ct);
        }
        finally
        {
            // Renewal is cancelled and awaited before returning, so it does not outlive the
            // command.
            await stop.CancelAsync();
            await renewal;
        }
    }
}
