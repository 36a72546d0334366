using Agent.Crypto;
using Agent.Security;
using Agent.Services;
using ControlPlane.Core.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

namespace Agent.Enrollment;

public static class AgentCommandLine
{
    public static async Task<bool> TryRunAsync(string[] args, CancellationToken ct, IAgentEnrollmentClient? enrollmentClient = null)
    {
        // Returning false for no arguments or an unknown first word lets the caller start the
        // service instead.
        if (args.Length == 0) return false;
        if (args[0] is "--help" or "-h")
        {
            Console.WriteLine("Usage: clm-agent enroll --gateway <https-url/agents> --name <agent-name> [--vault-directory <path>] [--configuration <path>] [--dev-trust-server] --token-stdin\n  --dev-trust-server  DEVELOPMENT-ONLY: trust the local self-signed dev gateway cert (loopback only).\nHealth: clm-agent health-check --runtime-config <path>\nVault:  clm-agent vault rotate --runtime-config <path>\n        clm-agent vault erase  --runtime-config <path> --confirm BORRAR\n        clm-agent vault verify --runtime-config <path>\n        clm-agent vault reseal --runtime-config <path> [--to tpm|os|file]\n          rotate: llave maestra nueva, re-cifrando todo (los secretos se conservan).\n          erase:  llave maestra nueva SIN re-cifrar — irreversible, obliga a re-enrolar.\n          verify: recorre la auditoría encadenada del vault. No toca nada.\n          reseal: la MISMA llave maestra con otro custodio (TPM, SO o fichero). Sin --to,\n                  el mejor que este host ofrezca. No rota la llave ni toca las entradas.\nService: clm-agent [--runtime-config <path>]");
            return true;
        }
        if (string.Equals(args[0], "health-check", StringComparison.Ordinal))
        {
            var options = AgentHealthCheckCommandOptions.Parse(args[1..]);
            var runtime = new ConfigurationBuilder()
                .AddJsonFile(options.RuntimeConfigurationPath, optional: false, reloadOnChange: false)
                .Build();
            // A missing "Agent" section yields default options instead of null, leaving Validate
            // to reject whatever the defaults lack.
            var loaded = runtime.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            // Resolve the transport to one that is usable, so the check exercises the
            // transport the agent would actually use.
            var agentOptions = AgentOptionsValidator.WithUsableTransport(loaded, out _);
            AgentOptionsValidator.Validate(agentOptions);
            var coordinator = new AgentHealthCheckCoordinator(
                new AgentIdentityStore(AgentSecretStoreFactory.Create(agentOptions.VaultDirectory)),
                new SignalRAgentHealthClient(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance));
            Environment.ExitCode = await coordinator.RunAsync(
                agentOptions,
                Console.Out,
                Console.Error,
                ct);
            return true;
        }
        if (string.Equals(args[0], "vault", StringComparison.Ordinal))
        {
            var options = AgentVaultCommandOptions.Parse(args[1..]);
            var runtime = new ConfigurationBuilder()
                .AddJsonFile(options.RuntimeConfigurationPath, optional: false, reloadOnChange: false)
                .Build();
            var loaded = runtime.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            var vaultDirectory = AgentSecretStoreFactory.ResolveVaultDirectory(loaded.VaultDirectory);
            var vault = new OrbitVault(vaultDirectory, AgentSecretStoreFactory.ProtectorFor(vaultDirectory));
            // Verify is handled first and returns before any write, so it never changes the vault.
            if (options.Operation == AgentVaultOperation.Verify)
            {
                Console.WriteLine(DescribeAudit(vault.VerifyAudit(), vault.ReadAuditHead()));
                return true;
            }
            if (options.Operation == AgentVaultOperation.Reseal)
            {
                // An explicit --to level wins; otherwise the strongest protector the host offers
                // is chosen, which can differ between hosts running the same command.
                var target = options.TargetProtectionLevel is { } requested
                    ? AgentSecretStoreFactory.ProtectorForLevel(requested)
                    : AgentSecretStoreFactory.BestAvailableProtector();
                var current = await vault.ResealAsync(target, ct);
                Console.WriteLine($"Vault re-sellado: la llave maestra la custodia ahora '{current}'. Los secretos y la generación no se tocaron.");
                return true;
            }
            if (options.Operation == AgentVaultOperation.Rotate)
            {
                var generation = await vault.RotateMasterKeyAsync(ct);
                Console.WriteLine($"Llave maestra rotada. El vault quedó en la generación {generation} y todos los secretos " +
                    "siguen disponibles.");
                return true;
            }
            // Any operation that is not Verify, Reseal or Rotate falls through to erase, so this
            // line runs only after the option parser has accepted that operation.
            var erased = await vault.CryptoEraseAsync(ct);
            Console.WriteLine($"Vault borrado criptográficamente (generación {erased}). Sus entradas ya no se pueden " +
                "descifrar: este Satellite necesita re-enrolarse.");
            return true;
        }
        // Only "enroll" continues past here; every other unknown verb is left to the caller.
        if (!string.Equals(args[0], "enroll", StringComparison.Ordinal)) return false;
        var enrollOptions = AgentEnrollmentCommandOptions.Parse(args[1..]);
        // The token is taken from standard input rather than an argument so it never appears in
        // the process list or shell history; only the first line is read, and a blank or missing
        // line aborts before any vault is opened.
        var token = await Console.In.ReadLineAsync(ct);
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Enrollment token was not provided on standard input.");
        // One secret store backs both the identity and the signing-key pin, so the enrolled
        // identity and the pinned gateway key land in the same vault.
        var runtimeSecretStore = AgentSecretStoreFactory.Create(enrollOptions.VaultDirectory);
        var enrollCoordinator = new AgentEnrollmentCoordinator(
            new AgentIdentityStore(runtimeSecretStore),
            enrollmentClient ?? new SignalRAgentEnrollmentClient(),
            new AgentCommandSigningKeyPin(runtimeSecretStore));
        var request = new AgentEnrollmentRequest(enrollOptions.GatewayUrl, enrollOptions.AgentName, token, enrollOptions.VaultDirectory, enrollOptions.ConfigurationPath, enrollOptions.DevTrustServer);
        try
        {
            var agentId = await enrollCoordinator.EnrollAsync(request, ct);
            Console.WriteLine($"Agent enrolled as {agentId}. Runtime configuration: {enrollOptions.ConfigurationPath}");
            Environment.ExitCode = AgentEnrollmentExitCode.Enrolled;
        }
        // A gateway rejection that can be described gets its own message and exit code
        // an operator can act on.
        catch (HubException ex) when (AgentEnrollmentRejection.TryDescribe(ex) is { } rejection)
        {
            Console.Error.WriteLine(rejection.Message);
            Environment.ExitCode = rejection.ExitCode;
        }
        return true;
    }

    /// <summary>
    /// States what <c>vault verify</c> reads out of the vault's current generation, and every
    /// branch says plainly how much of the audit it did NOT look at. A verifier that keeps this
    /// quiet lets a forgery that leaves the remaining links intact read as proof — which is the
    /// hole this command exists to close, not to confirm by omission.
    /// </summary>
    public static string DescribeAudit(VaultAuditVerification audit, VaultAuditHead head)
    {
        var link = Plural(audit.LinksVerified, "eslabón comprobado", "eslabones comprobados");
        var read = $"{Plural(audit.RecordsRead, "registro retenido", "registros retenidos")}, {link}";

        // Nothing has been written for this generation yet. The head is the genesis itself,
        // and "it chains from genesis" would be the whole story if it were true — it is not,
        // because genesis is not something a crash survived, it is what an empty file means.
        if (audit.RecordsRead == 0)
            return $"La auditoría del vault está vacía: {read}. El head es el génesis ({head.Hash}).";

        var headLine = $"El head es el registro nº {head.Sequence} ({head.Hash}).";
        // Zero links with at least one record means no record in the window could be checked
        // against its predecessor, e.g. a single retained record.
        if (audit.LinksVerified == 0)
        {
            // A window that contains no internal link can carry a perfectly consistent chain
            // that was recomputed on top of a forgery — see VaultAuditVerification.LinksVerified.
            // The sequence and the head still say which records we read; they just cannot say
            // they chain to each other, because nothing here had anything to chain to.
            return $"La auditoría del vault NO se pudo encadenar: {read}. El primero que quedó es el registro " +
                $"nº {audit.FirstSequence} y lo anterior ya no está en el archivo, así que de lo que hay sólo " +
                $"se validó la forma.\n{headLine} Si la cadena está intacta o no, hoy sólo lo dice el ancla remota del control plane.";
        }
        // Anchored and non-anchored windows both verified their links; they differ only in whether
        // the first retained record follows genesis directly.
        if (audit.AnchoredAtGenesis)
            return $"La auditoría del vault encadena bien desde el génesis: {read}. {headLine}";
        return $"La auditoría del vault encadena bien desde el registro nº {audit.FirstSequence}: {read}. {headLine}\n" +
            $"El archivo se archivó por delante: este comando no verifica nada anterior al " +
            $"registro nº {audit.FirstSequence}.";
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular form; 0 and 2 both take the plural, e.g. "0
    /// eslabones comprobados".
    /// </summary>
    private static string Plural(long count, string one, string many) => $"{count} {(count == 1 ? one : many)}";
}
