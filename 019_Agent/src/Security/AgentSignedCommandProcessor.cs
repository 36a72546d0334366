/*
 * Authenticates and runs signed commands from the Control Plane so that each idempotency key runs
 * at most once, and returns a signed result for the outcomes it handles. HandleAsync first
 * validates the envelope without any lock, then takes the execution gate for any command not on
 * the read-only list. RunOnceAsync then reserves the command in a JSON ledger kept in the secret
 * store, under the ledger gate. A reservation can answer at once, wait for an in-flight run of the
 * same key, or admit the command, after which ExecuteAsync runs the handler, stores the serialized
 * result in the ledger and signs it. The ledger gate, execution gate and in-flight task map come
 * from AgentCommandGates, so processors given the same gates object also serialize against each
 * other.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Security;

/// <summary>
/// Verifica y ejecuta los comandos firmados que envía el Control Plane. Antes de ejecutar se comprueban la firma,
/// la identidad, la vigencia, el nonce y la secuencia, y se anota el comando en el libro de entregas para que una
/// repetición no vuelva a ejecutarse. El desenlace se guarda en el libro y se devuelve firmado.
/// </summary>
public sealed class AgentSignedCommandProcessor
{
    /// <summary>
    /// Name of the secret-store entry that holds the whole ledger as one JSON string, read and
    /// rewritten on every reservation and completion.
    /// </summary>
    private const string LedgerSecretName = "agent.command-ledger.v1";
    /// <summary>
    /// Size cap, in characters, on the ledger JSON. LoadLedgerAsync treats a larger stored value as
    /// corrupt, and SaveLedgerAsync refuses to write one.
    /// </summary>
    private const int MaximumLedgerCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// Budget, in characters, for all cached base64 result payloads together. EvictCachedPayloads
    /// drops the oldest completed payloads until the sum fits.
    /// </summary>
    private const int MaximumCachedResultCharacters = 8 * 1024 * 1024;

    /// <summary>
    /// Tiempo de espera por el candado de ejecución a partir del cual se avisa en el registro. No impone nada:
    /// el comando sigue esperando después del aviso.
    /// </summary>
    public static readonly TimeSpan SlowStartWarning = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Comandos que solo leen y no toman el candado de ejecución. Todos los demás modifican el satélite y se
    /// atienden de uno en uno.
    /// </summary>
    private static readonly FrozenSet<string> ReadOnlyCommandTypes = FrozenSet.ToFrozenSet(
        new[] { "discovery.scan-endpoints", "discovery.enumerate-vms", "target.test-connection",
                "target.enumerate-endpoints", "target.discover", "agent.ping" },
        StringComparer.Ordinal);

    /// <summary>
    /// Runs the decoded command. It is only reached after validation and a ledger reservation
    /// succeed.
    /// </summary>
    private readonly IAgentCommandHandler _handler;
    /// <summary>
    /// Shared coordination: Execution serializes mutating commands, Ledger guards each
    /// load-modify-save of the ledger, and Running maps an idempotency hash to the task of its
    /// in-flight run.
    /// </summary>
    private readonly AgentCommandGates commandGates;
    private readonly ISecretStore _vault;
    private readonly AgentRuntimeSecurityContext _runtime;
    /// <summary>
    /// Key that signs every result this processor returns, including rejections and replayed
    /// results.
    /// </summary>
    private readonly AgentMessageSigningKey _resultSigningKey;
    private readonly ILogger<AgentSignedCommandProcessor>? _logger;

    public AgentSignedCommandProcessor(IAgentCommandHandler handler, ISecretStore vault,
        AgentRuntimeSecurityContext runtime, AgentMessageSigningKey resultSigningKey,
        ILogger<AgentSignedCommandProcessor>? logger = null, AgentCommandGates? gates = null,
        TimeSpan? slowStartWarning = null)
    {
        _handler = handler;
        _vault = vault;
        _runtime = runtime;
        _resultSigningKey = resultSigningKey;
        _logger = logger;
        // When no gates are passed, the processor gets its own, so it only serializes against
        // itself.
        commandGates = gates ?? new();
        slowStart = slowStartWarning ?? SlowStartWarning;
    }

    public AgentMessageSigningKeyDescriptor ResultSigningKey => _resultSigningKey.Descriptor;

    public static bool IsReadOnly(string commandType) => ReadOnlyCommandTypes.Contains(commandType);

    /// <summary>
    /// How long to wait for the execution gate before logging a warning. It defaults to
    /// SlowStartWarning and is never a deadline.
    /// </summary>
    private readonly TimeSpan slowStart;

    public async Task<SignedAgentCommandResult> HandleAsync(
        SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        // The timestamp is taken before validation and gate waits, so the start log in
        // ExecuteAsync reports the whole queueing delay.
        var received = Stopwatch.GetTimestamp();
        // This early check runs before any gate, so forged, expired or mis-addressed envelopes are
        // rejected without waiting behind a running command. ReserveAsync repeats the same check
        // under the ledger gate.
        try { Verify(envelope); }
        catch (AgentMessageProtocolException error) { return Rejected(envelope, error.Code); }
        // Read-only commands skip the execution gate but still go through the ledger reservation,
        // so replay and idempotency rules apply to them too.
        var exclusive = !IsReadOnly(envelope.CommandType);
        if (exclusive) { await EnterExecutionAsync(envelope, ct); }
        // The execution gate is released in finally, so it is freed even when the run throws or is
        // cancelled.
        try { return await RunOnceAsync(envelope, received, ct); }
        finally { if (exclusive) { commandGates.Execution.Release(); } }
    }

    private async Task EnterExecutionAsync(SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        // No rechaza el comando: solo avisa de la espera y sigue esperando hasta que se libere o se cancele.
        if (await commandGates.Execution.WaitAsync(slowStart, ct)) { return; }
        // This is reached only when the first timed WaitAsync returned false. The second wait
        // below has no timeout and ends only when the gate is acquired or ct is cancelled.
        _logger?.LogWarning("Comando {CommandType} seq {Sequence}: lleva {WaitSeconds:n0} s esperando a que termine otro comando que modifica el Satellite.",
            envelope.CommandType, envelope.Sequence, slowStart.TotalSeconds);
        await commandGates.Execution.WaitAsync(ct);
    }

    private async Task<SignedAgentCommandResult> RunOnceAsync(SignedAgentCommandEnvelope envelope, long received, CancellationToken ct)
    {
        Reservation? reservation = null;
        try
        {
            while (true)
            {
                var step = await ReserveAsync(envelope, ct);
                if (step.Answer is not null) { return step.Answer; }
                if (step.Reserved is { } newcomer) { reservation = newcomer; break; }
                // Another caller is running the same key. Once its task completes, the loop
                // reserves again and then sees the completed entry with its cached result, or an
                // entry still incomplete with no running task, which is answered
                // COMMAND_OUTCOME_UNKNOWN.
                await step.Running!.WaitAsync(ct);
            }
            try { return await ExecuteAsync(envelope, reservation, received, ct); }
            finally
            {
                // The in-flight mapping is removed before Done is signalled. Waiters that wake and
                // re-reserve then no longer find this task and read the ledger state instead.
                lock (commandGates.Running) { commandGates.Running.Remove(reservation.IdempotencyHash); }
                reservation.Done.TrySetResult();
            }
        }
        catch (AgentMessageProtocolException error) { return Rejected(envelope, error.Code); }
    }

    /// <summary>
    /// Makes every ledger decision inside one hold of the ledger gate, so two envelopes with the
    /// same key, sequence or message ID cannot both be admitted. It returns exactly one of three
    /// outcomes: Answered, Wait or Accepted.
    /// </summary>
    private async Task<ReservationStep> ReserveAsync(SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        byte[]? payload = null;
        byte[]? nonce = null;
        await commandGates.Ledger.WaitAsync(ct);
        try
        {
            // Validation is repeated here because the ledger gate and, for mutating commands, the
            // execution gate may have been waited on since Verify. Expiry and trust are re-checked
            // against the current time.
            var identity = ValidateEnvelope(envelope, out payload, out nonce);
            var payloadHash = AgentMessageProtocol.HashHex(payload);
            var nonceHash = AgentMessageProtocol.HashHex(nonce);
            // Only SHA-256 hex digests of the key, payload and nonce are stored in the ledger,
            // never the raw values.
            var idempotencyHash = AgentMessageProtocol.HashHex(Encoding.UTF8.GetBytes(envelope.IdempotencyKey));
            var command = AgentMessageProtocol.DeserializeCommand(payload);
            // The envelope's CommandType and IdempotencyKey are outside the payload. This check
            // ties them to the decoded command, so a signed payload cannot be relabeled as another
            // command type or key.
            if (AgentMessageProtocol.CommandType(command) != envelope.CommandType
                || (command.IdempotencyKey is not null && command.IdempotencyKey != envelope.IdempotencyKey))
            { throw new AgentMessageProtocolException("COMMAND_BINDING_INVALID"); }
            var ledger = await LoadLedgerAsync(ct);
            // Pruning before the lookup removes entries outside the 1024-sequence window first, so
            // a key whose entry has aged out is treated as new and then hits the stale-sequence
            // check.
            PruneReplayWindow(ledger);
            var existing = ledger.Entries.SingleOrDefault(e => e.IdempotencyKeyHash == idempotencyHash);
            if (existing is not null)
            {
                // The same key may only be retried with the identical envelope: the same message
                // ID, sequence, payload and nonce. Any difference is a conflict and nothing runs.
                if (existing.MessageId != envelope.MessageId || existing.Sequence != envelope.Sequence ||
                    existing.PayloadSha256 != payloadHash || existing.NonceSha256 != nonceHash)
                { return ReservationStep.Answered(NotRun(envelope, identity, "COMMAND_IDEMPOTENCY_CONFLICT")); }
                // An incomplete entry with no running task means an earlier run stopped before
                // recording a result, for example through cancellation, a restart or a failed
                // save. Its effect is unknown, so it is not run again.
                if (!existing.Completed)
                {
                    Task? running;
                    lock (commandGates.Running) { commandGates.Running.TryGetValue(idempotencyHash, out running); }
                    return running is null
                        ? ReservationStep.Answered(NotRun(envelope, identity, "COMMAND_OUTCOME_UNKNOWN"))
                        : ReservationStep.Wait(running);
                }
                // A completed entry whose cached payload was evicted for space cannot be replayed,
                // and it is never re-executed.
                if (existing.ResultPayloadBase64 is null)
                {
                    return ReservationStep.Answered(NotRun(envelope, identity, "COMMAND_RESULT_EVICTED"));
                }
                _logger?.LogInformation("Comando {CommandType} seq {Sequence} repetido: se contesta el resultado guardado.",
                    envelope.CommandType, envelope.Sequence);
                // The stored payload is re-signed with a fresh timestamp, so a retry gets the same
                // result content as the first run.
                return ReservationStep.Answered(SignPayload(envelope, identity, existing.ResultPayloadBase64));
            }
            // Example: with HighestSequence 2000 the floor is 976, so sequence 976 is rejected and
            // 977 onward can still be admitted. Math.Max keeps the floor at 0 while fewer than
            // 1024 sequences have been seen.
            var staleFloor = Math.Max(0, ledger.HighestSequence - 1024);
            if (envelope.Sequence <= staleFloor)
            { return ReservationStep.Answered(NotRun(envelope, identity, "COMMAND_SEQUENCE_TOO_OLD")); }
            // A new key cannot reuse a sequence or message ID already held by another entry.
            if (ledger.Entries.Any(e => e.Sequence == envelope.Sequence || e.MessageId == envelope.MessageId))
            { return ReservationStep.Answered(NotRun(envelope, identity, "COMMAND_SEQUENCE_REPLAYED")); }
            // HighestSequence only grows, so the window advances with the newest accepted sequence
            // even when commands arrive out of order.
            ledger.HighestSequence = Math.Max(ledger.HighestSequence, envelope.Sequence);
            ledger.Entries.Add(new AgentCommandLedgerEntry
            {
                MessageId = envelope.MessageId, Sequence = envelope.Sequence,
                IdempotencyKeyHash = idempotencyHash, PayloadSha256 = payloadHash,
                NonceSha256 = nonceHash, ExpiresAtUnixSeconds = envelope.ExpiresAtUnixSeconds
            });
            // This second prune drops entries that the new, possibly higher, HighestSequence has
            // pushed below the floor, before the ledger is saved.
            PruneReplayWindow(ledger);
            // The reservation is saved before the handler runs. If the process stops mid-run, the
            // entry is already marked incomplete and will not be executed again.
            await SaveLedgerAsync(ledger, ct);
            // RunContinuationsAsynchronously keeps waiters' continuations from running inline
            // inside RunOnceAsync's finally block when TrySetResult is called.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (commandGates.Running) { commandGates.Running[idempotencyHash] = done.Task; }
            return ReservationStep.Accepted(new(identity, command, idempotencyHash, done));
        }
        finally
        {
            // The gate is released in finally along with zeroing the decoded buffers, so a
            // validation or ledger exception neither blocks later commands nor leaves plaintext
            // buffers behind.
            commandGates.Ledger.Release();
            if (payload is not null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
            if (nonce is not null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(nonce); }
        }
    }

    private async Task<SignedAgentCommandResult> ExecuteAsync(SignedAgentCommandEnvelope envelope, Reservation reservation, long received, CancellationToken ct)
    {
        _logger?.LogInformation("Comando {CommandType} seq {Sequence} empezó; esperó {WaitMilliseconds} ms para empezar.",
            envelope.CommandType, envelope.Sequence, (long) Stopwatch.GetElapsedTime(received).TotalMilliseconds);
        var started = Stopwatch.GetTimestamp();
        AgentCommandResult result;
        try { result = await _handler.HandleAsync(reservation.Command, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger?.LogInformation("Comando {CommandType} seq {Sequence} cancelado a los {ElapsedMilliseconds} ms.",
                envelope.CommandType, envelope.Sequence, (long) Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            throw;
        }
        catch (Exception exception)
        {
            _logger?.LogError("Signed agent command handler failed with exception type {ExceptionType}; message and payload are redacted.", exception.GetType().FullName);
            result = AgentCommandResult.Fail("COMMAND_EXECUTION_FAILED", []);
        }
        var elapsed = (long) Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        byte[] resultPayload;
        try { resultPayload = AgentMessageProtocol.SerializeResult(result); }
        catch (AgentMessageProtocolException error) when (error.Code == "RESULT_PAYLOAD_TOO_LARGE")
        { resultPayload = AgentMessageProtocol.SerializeResult(AgentCommandResult.Fail("RESULT_PAYLOAD_TOO_LARGE", [])); }
        try
        {
            var resultPayloadBase64 = Convert.ToBase64String(resultPayload);
            // Recording is a fresh load-modify-save under the ledger gate, because other
            // reservations may have changed the ledger while the handler ran.
            await commandGates.Ledger.WaitAsync(ct);
            try
            {
                var ledger = await LoadLedgerAsync(ct);
                PruneReplayWindow(ledger);
                // The entry is matched on both key hash and message ID. If it has already been
                // pruned out of the window, the result is still signed and returned but not
                // cached.
                var entry = ledger.Entries.SingleOrDefault(e => e.IdempotencyKeyHash == reservation.IdempotencyHash && e.MessageId == envelope.MessageId);
                if (entry is not null)
                {
                    entry.Completed = true;
                    entry.CompletedAtUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    entry.ResultPayloadBase64 = resultPayloadBase64;
                    // If even this entry's payload cannot fit within the cache budget, an
                    // exception is thrown before saving. RunOnceAsync turns it into a rejection,
                    // and the stored entry stays incomplete.
                    EvictCachedPayloads(ledger, entry);
                    await SaveLedgerAsync(ledger, ct);
                }
            }
            finally { commandGates.Ledger.Release(); }
            _logger?.LogInformation("Comando {CommandType} seq {Sequence} terminó en {ElapsedMilliseconds} ms ({Outcome}).",
                envelope.CommandType, envelope.Sequence, elapsed, DesenlaceParaElRegistro(result));
            return SignPayload(envelope, reservation.Identity, resultPayloadBase64);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(resultPayload); }
    }

    // Desenlace para el registro: separa lo que este tipo de destino no admite de un intento que falló de verdad.
    public static string DesenlaceParaElRegistro(AgentCommandResult result) =>
        result.Success                            ? "ok"
        : result.Error is { } e
          && NoLoHaceEsteTipo.Contains(e)         ? "este tipo de destino no lo hace"
                                                  : "falló";

    // Códigos de error con que el motor indica que el tipo de destino no admite la operación.
    private static readonly FrozenSet<string> NoLoHaceEsteTipo = FrozenSet.ToFrozenSet(new[]
    {
        "TARGET_ENDPOINT_ENUMERATION_UNSUPPORTED", "TARGET_DISCOVERY_UNSUPPORTED"
    }, StringComparer.Ordinal);

    /// <summary>
    /// Only the validation side effects matter here: the decoded buffers are discarded and zeroed,
    /// and failures surface as AgentMessageProtocolException.
    /// </summary>
    private void Verify(SignedAgentCommandEnvelope envelope)
    {
        byte[]? payload = null;
        byte[]? nonce = null;
        try { ValidateEnvelope(envelope, out payload, out nonce); }
        finally
        {
            if (payload is not null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
            if (nonce is not null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(nonce); }
        }
    }

    private SignedAgentCommandResult Rejected(SignedAgentCommandEnvelope envelope, string code)
    {
        _logger?.LogWarning("Comando seq {Sequence} rechazado: {Code}.", envelope.Sequence, code);
        // Early rejections have no validated identity, so the runtime identity is used to sign the
        // failure.
        return SignFixedFailure(envelope, _runtime.GetRequired(), code);
    }

    private SignedAgentCommandResult NotRun(SignedAgentCommandEnvelope envelope, AgentRegistrationReceipt identity, string code)
    {
        _logger?.LogWarning("Comando {CommandType} seq {Sequence} no se ejecuta: {Code}.",
            envelope.CommandType, envelope.Sequence, code);
        return SignFixedFailure(envelope, identity, code);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing check decides the error code: trust
    /// binding, protocol, identity, binding, time window, nonce and signature shape, payload size,
    /// and finally the signature itself.
    /// </summary>
    private AgentRegistrationReceipt ValidateEnvelope(
        SignedAgentCommandEnvelope envelope, out byte[] payload, out byte[] nonce)
    {
        var identity = _runtime.GetRequired();
        if (identity.CommandProtocol != "clm-agent-message-v1" || identity.CommandSigningKey is null
            || !AgentMessageProtocol.IsValidDescriptor(identity.CommandSigningKey, DateTimeOffset.UtcNow))
        { throw new AgentMessageProtocolException("COMMAND_TRUST_NOT_BOUND"); }
        if (envelope.Version != "clm-agent-message-v1" || envelope.Algorithm != "ECDSA-P256-SHA256-P1363")
        { throw new AgentMessageProtocolException("COMMAND_PROTOCOL_UNSUPPORTED"); }
        if (envelope.TenantPublicId != identity.TenantPublicId || envelope.AgentPublicId != identity.AgentPublicId
            || envelope.MessageId == Guid.Empty || envelope.Sequence <= 0)
        { throw new AgentMessageProtocolException("COMMAND_IDENTITY_INVALID"); }
        if (!AgentMessageProtocol.IsValidIdempotencyKey(envelope.IdempotencyKey)
            || string.IsNullOrWhiteSpace(envelope.CommandType) || envelope.CommandType.Length > 80)
        { throw new AgentMessageProtocolException("COMMAND_BINDING_INVALID"); }
        // Example with now = 10000: IssuedAt must be between 8200 and 10060, ExpiresAt must be
        // after 10000, and ExpiresAt minus IssuedAt must be from 1 to 1800 seconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (envelope.ExpiresAtUnixSeconds <= now
            || envelope.IssuedAtUnixSeconds > now + 60
            || envelope.IssuedAtUnixSeconds < now - 1800
            || envelope.ExpiresAtUnixSeconds - envelope.IssuedAtUnixSeconds is <= 0 or > 1800)
        { throw new AgentMessageProtocolException("COMMAND_EXPIRED"); }
        nonce = AgentMessageProtocol.DecodeBase64(envelope.NonceBase64, 32, "COMMAND_NONCE_INVALID");
        // The decoded signature is not kept. This call only enforces valid base64 of exactly 64
        // bytes before the real signature check below.
        AgentMessageProtocol.DecodeBase64(envelope.SignatureBase64, 64, "COMMAND_SIGNATURE_INVALID");
        payload = AgentMessageProtocol.DecodePayload(
            envelope.CommandPayloadBase64, 524288,
            "COMMAND_PAYLOAD_SIZE_INVALID");
        if (!AgentMessageProtocol.VerifyCommandSignature(envelope, identity.CommandSigningKey))
        { throw new AgentMessageProtocolException("COMMAND_SIGNATURE_INVALID"); }
        return identity;
    }

    private SignedAgentCommandResult SignFixedFailure(SignedAgentCommandEnvelope command, AgentRegistrationReceipt identity, string code)
    {
        var payload = AgentMessageProtocol.SerializeResult(AgentCommandResult.Fail(code, []));
        try { return SignPayload(command, identity, Convert.ToBase64String(payload)); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// The result echoes the command's message ID, sequence, nonce and idempotency key, so the
    /// Control Plane can match it to its request. The empty signature field is filled in by
    /// SignResult.
    /// </summary>
    private SignedAgentCommandResult SignPayload(
        SignedAgentCommandEnvelope command, AgentRegistrationReceipt identity, string resultPayloadBase64)
    {
        var result = new SignedAgentCommandResult("clm-agent-message-v1", "ECDSA-P256-SHA256-P1363",
            _resultSigningKey.Descriptor.KeyId, identity.TenantPublicId, identity.AgentPublicId, command.MessageId,
            command.Sequence, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), command.NonceBase64,
            command.IdempotencyKey, resultPayloadBase64, string.Empty);
        return _resultSigningKey.SignResult(result);
    }

    private async Task<AgentCommandLedgerState> LoadLedgerAsync(CancellationToken ct)
    {
        string json;
        try { json = await _vault.ResolveAsync(LedgerSecretName, ct); }
        catch (KeyNotFoundException) { return new(); }
        if (json.Length > MaximumLedgerCharacters) { throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT"); }
        try
        {
            var ledger = System.Text.Json.JsonSerializer.Deserialize(json, AgentCommandLedgerJsonContext.Default.AgentCommandLedgerState);
            // A ledger that fails these checks blocks every command with COMMAND_LEDGER_CORRUPT
            // rather than being rebuilt, because an empty ledger would let old commands run again.
            if (ledger is null || ledger.Version != 1 || ledger.HighestSequence < 0 || ledger.Entries is null
                || ledger.Entries.Count > 1025
                || !IsValidLedger(ledger))
            { throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT"); }
            return ledger;
        }
        catch (System.Text.Json.JsonException) { throw new AgentMessageProtocolException("COMMAND_LEDGER_CORRUPT"); }
    }

    private async Task SaveLedgerAsync(AgentCommandLedgerState ledger, CancellationToken ct)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(
            ledger, AgentCommandLedgerJsonContext.Default.AgentCommandLedgerState);
        // The size is checked before writing, so an oversized ledger is never stored. Otherwise
        // LoadLedgerAsync would reject it as corrupt on the next load.
        if (json.Length > MaximumLedgerCharacters)
        { throw new AgentMessageProtocolException("COMMAND_LEDGER_CAPACITY_EXCEEDED"); }
        await _vault.PutNamedAsync(LedgerSecretName, json, ct);
    }

    private static void PruneReplayWindow(AgentCommandLedgerState ledger)
    {
        // This uses the same floor as the stale check in ReserveAsync, so only entries whose
        // sequences could still be accepted are kept.
        var floor = Math.Max(0, ledger.HighestSequence - 1024);
        ledger.Entries.RemoveAll(e => e.Sequence <= floor);
    }

    private static bool IsValidLedger(AgentCommandLedgerState ledger)
    {
        // Message IDs, sequences and key hashes must each be unique across entries, which matches
        // what ReserveAsync enforces when adding entries.
        if (ledger.Entries.Select(e => e.MessageId).Distinct().Count() != ledger.Entries.Count
            || ledger.Entries.Select(e => e.Sequence).Distinct().Count() != ledger.Entries.Count
            || ledger.Entries.Select(e => e.IdempotencyKeyHash).Distinct(StringComparer.Ordinal).Count() != ledger.Entries.Count)
        { return false; }
        return ledger.Entries.All(e => e.MessageId != Guid.Empty && e.Sequence > 0
            && e.Sequence <= ledger.HighestSequence && IsHash(e.IdempotencyKeyHash)
            && IsHash(e.PayloadSha256) && IsHash(e.NonceSha256) && e.ExpiresAtUnixSeconds > 0
            && (!e.Completed || e.CompletedAtUnixSeconds > 0)
            && (!e.Completed || e.ResultPayloadBase64 is null || e.ResultPayloadBase64.Length <= 2796208));
    }

    /// <summary>
    /// Accepts exactly 64 hex characters in either case, the form produced for SHA-256 digests.
    /// </summary>
    internal static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Example: with payloads totalling 9 million characters, the oldest completed payloads other
    /// than preserve are cleared, in CompletedAtUnixSeconds order, until the total is at or below
    /// the budget. Their entries remain and later replays get COMMAND_RESULT_EVICTED.
    /// </summary>
    private static void EvictCachedPayloads(AgentCommandLedgerState ledger, AgentCommandLedgerEntry preserve)
    {
        var total = ledger.Entries.Sum(e => e.ResultPayloadBase64?.Length ?? 0);
        foreach (var entry in ledger.Entries.Where(e => e.Completed && e != preserve && e.ResultPayloadBase64 is not null)
                     .OrderBy(e => e.CompletedAtUnixSeconds))
        {
            if (total <= MaximumCachedResultCharacters) { break; }
            total -= entry.ResultPayloadBase64!.Length;
            entry.ResultPayloadBase64 = null;
        }
        if (total > MaximumCachedResultCharacters)
        {
            preserve.ResultPayloadBase64 = null;
            throw new AgentMessageProtocolException("COMMAND_LEDGER_CAPACITY_EXCEEDED");
        }
    }

    /// <summary>
    /// Carries what ExecuteAsync needs from an accepted reservation. Done is completed in
    /// RunOnceAsync's finally block to wake callers waiting on the same key.
    /// </summary>
    private sealed record Reservation(
        AgentRegistrationReceipt Identity, AgentCommand Command, string IdempotencyHash, TaskCompletionSource Done);

    /// <summary>
    /// Exactly one of the three fields is set, and only through the factory methods below, which
    /// RunOnceAsync relies on when checking them in order.
    /// </summary>
    private sealed record ReservationStep(SignedAgentCommandResult? Answer, Reservation? Reserved, Task? Running)
    {
        public static ReservationStep Answered(SignedAgentCommandResult answer) => new(answer, null, null);

        public static ReservationStep Accepted(Reservation reservation) => new(null, reservation, null);

        public static ReservationStep Wait(Task running) => new(null, null, running);
    }
}
