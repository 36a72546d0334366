using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Crypto;

/// <summary>
/// What <c>vault verify</c> read of the current generation's audit window. A record is "read"
/// when its own hash matches its content; a link is "verified" when a record's previous hash is
/// the hash of the record before it, or the genesis hash for record nº 1.
/// <see cref="LinksVerified"/> is 0 when no record in the window has its predecessor at hand
/// (e.g. a single record retained after the file was archived): such a window only proves its
/// own form, and a chain recomputed on top of a forgery would look the same.
/// </summary>
public sealed record VaultAuditVerification(long RecordsRead, long LinksVerified, long FirstSequence, bool AnchoredAtGenesis);

/// <summary>The last record of the current generation's audit, or the genesis (nº 0) when none was written.</summary>
public sealed record VaultAuditHead(long Sequence, string Hash);

/// <summary>
/// The vault's chained audit, one JSON line per record and one trail per master-key generation
/// (<c>audit-g{generation}.jsonl</c>). Each record's hash covers its fields and the previous
/// record's hash; record nº 1 chains from a genesis hash derived from the generation. Once the
/// live file holds <see cref="RetainedRecords"/> records it is archived to
/// <c>audit-g{generation}.1.jsonl</c> (replacing the older archive) and a new live file carries
/// on the chain, so the live window no longer starts at genesis.
/// </summary>
internal sealed class VaultAuditTrail(string vaultDirectory)
{
    internal const int RetainedRecords = 4096;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Record(long Seq, string At, string Op, string Outcome, string Subject, string Prev, string Hash);

    public static string Genesis(long generation) => AgentMessageProtocol.HashHex(Encoding.UTF8.GetBytes($"orbit-vault-audit-v1 genesis g{generation}"));

    public void Append(long generation, string operation, string outcome, string subject)
    {
        var head = ReadHead(generation);
        var live = LivePath(generation);
        if (head.Sequence > 0 && head.Sequence % RetainedRecords == 0 && File.Exists(live))
            File.Move(live, ArchivePath(generation), overwrite: true);

        var seq = head.Sequence + 1;
        var at = DateTimeOffset.UtcNow.ToString("O");
        var record = new Record(seq, at, operation, outcome, subject, head.Hash,
            HashOf(seq, at, operation, outcome, subject, head.Hash));
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, Json) + "\n");

        // A new trail file is created owner-only before its first byte is written.
        if (!File.Exists(live)) VaultFileSecurity.CreateRestricted(live).Dispose();
        using var stream = new FileStream(live, FileMode.Append, FileAccess.Write, FileShare.Read);
        stream.Write(line);
        stream.Flush(flushToDisk: true);
    }

    public VaultAuditHead ReadHead(long generation)
    {
        var last = WindowPath(generation) is { } path ? LastLine(path) : null;
        if (last is null) return new VaultAuditHead(0, Genesis(generation));
        var record = Parse(last);
        return new VaultAuditHead(record.Seq, record.Hash);
    }

    /// <summary>
    /// Walks the window and throws <see cref="CryptographicException"/> at the first record whose
    /// hash, sequence or link does not hold. Reads only; never writes.
    /// </summary>
    public VaultAuditVerification Verify(long generation)
    {
        var lines = WindowPath(generation) is { } path
            ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList()
            : [];
        long links = 0;
        bool anchored = false;
        Record? previous = null;
        foreach (var line in lines)
        {
            var record = Parse(line);
            if (record.Hash != HashOf(record.Seq, record.At, record.Op, record.Outcome, record.Subject, record.Prev))
                throw Broken(record.Seq, "su contenido no corresponde a su hash");
            if (previous is null)
            {
                if (record.Seq < 1) throw Broken(record.Seq, "la secuencia no es válida");
                // Only record nº 1 has a known predecessor: the genesis of this generation.
                if (record.Seq == 1)
                {
                    if (record.Prev != Genesis(generation)) throw Broken(1, "no encadena con el génesis");
                    anchored = true;
                    links++;
                }
            }
            else
            {
                if (record.Seq != previous.Seq + 1) throw Broken(record.Seq, $"sigue al nº {previous.Seq}");
                if (record.Prev != previous.Hash) throw Broken(record.Seq, "no encadena con el registro anterior");
                links++;
            }
            previous = record;
        }
        return new VaultAuditVerification(lines.Count, links, lines.Count == 0 ? 0 : Parse(lines[0]).Seq, anchored);
    }

    private string LivePath(long generation) => Path.Combine(vaultDirectory, $"audit-g{generation}.jsonl");
    private string ArchivePath(long generation) => Path.Combine(vaultDirectory, $"audit-g{generation}.1.jsonl");

    /// <summary>The live file, or the archive when a crash came between archiving and the next record.</summary>
    private string? WindowPath(long generation) =>
        File.Exists(LivePath(generation)) ? LivePath(generation)
        : File.Exists(ArchivePath(generation)) ? ArchivePath(generation) : null;

    /// <summary>Reads only the tail of the file: records are far shorter than the 8 KiB read.</summary>
    private static string? LastLine(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(Math.Max(0, stream.Length - 8192), SeekOrigin.Begin);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
    }

    private static Record Parse(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<Record>(line, Json) is { Op: not null, Outcome: not null, Subject: not null, Prev: not null, Hash: not null, At: not null } record
                ? record
                : throw new CryptographicException("La auditoría del vault tiene un registro incompleto.");
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("La auditoría del vault tiene un registro ilegible.", ex);
        }
    }

    private static string HashOf(long seq, string at, string op, string outcome, string subject, string prev) =>
        AgentMessageProtocol.HashHex(Encoding.UTF8.GetBytes($"{seq}\n{at}\n{op}\n{outcome}\n{subject}\n{prev}"));

    private static CryptographicException Broken(long sequence, string why) =>
        new($"La auditoría del vault está alterada en el registro nº {sequence}: {why}.");
}
