/*
 * Identifies one DNS record within a provider's zone.
 */
namespace ControlPlane.Core.Contracts.Models;


/// <summary>
/// Equality compares all five values, with nulls included.
/// </summary>
public sealed record DnsRecordHandle(string Provider, string ZoneId, string RecordId, long? DnsProviderAccountId = null, string? SharedTxtValue = null);
