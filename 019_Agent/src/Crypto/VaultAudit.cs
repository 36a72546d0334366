namespace Agent.Crypto;

/// <summary>Operation names recorded in the vault audit trail.</summary>
public static class VaultAuditOperation
{
    /// <summary>
    /// These strings are written into audit entries as they are, so changing one changes what gets
    /// recorded.
    /// </summary>
    public const string Create = "create";
    public const string Migrate = "migrate";
    public const string Put = "put";
    public const string Get = "get";
    public const string Rotate = "rotate";
    public const string Forget = "forget";
    public const string Reseal = "reseal";
    public const string Erase = "erase";
    public const string Harden = "harden";
}

/// <summary>Outcome values recorded in the vault audit trail.</summary>
public static class VaultAuditOutcome
{
    /// <summary>
    /// Outcome values use lowercase with hyphens, like the operation names.
    /// </summary>
    public const string Ok = "ok";
    public const string NotFound = "not-found";
    public const string Error = "error";
}
