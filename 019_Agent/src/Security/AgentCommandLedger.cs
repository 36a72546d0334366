using System.Security.Cryptography;
using System.Text.Json;

namespace Agent.Security;

/// <summary>Libro de comandos firmados del Agent. No contiene datos del Podium ni llaves de servicio.</summary>
internal sealed class AgentCommandLedgerState
{
    /// <summary>
    /// Schema version of the persisted ledger.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Largest command sequence number recorded so far.
    /// </summary>
    public long HighestSequence { get; set; }
    public List<AgentCommandLedgerEntry> Entries { get; set; } = new();
}

internal sealed class AgentCommandLedgerEntry
{
    public Guid MessageId { get; set; }
    public long Sequence { get; set; }
    /// <summary>
    /// Only hashes of the idempotency key and nonce are kept, never their raw values.
    /// </summary>
    public string IdempotencyKeyHash { get; set; } = string.Empty;
    /// <summary>SHA-256 hexadecimal del payload serializado por el mismo serializador del AgentChannel.</summary>
    public string PayloadSha256 { get; set; } = string.Empty;
    public string NonceSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Expiry in Unix seconds.
    /// </summary>
    public long ExpiresAtUnixSeconds { get; set; }
    public bool Completed { get; set; }
    /// <summary>
    /// Set only once Completed is true.
    /// </summary>
    public long? CompletedAtUnixSeconds { get; set; }
    /// <summary>Resultado cifrado y protegido por DPAPI para reenviarlo si la respuesta se perdió por reconexión.</summary>
    public string? ResultPayloadBase64 { get; set; }
}
