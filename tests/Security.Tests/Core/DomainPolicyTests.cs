using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;

namespace Security.Tests.Core;

public sealed class DomainPolicyTests
{
    private static readonly DateTime NotAfter = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan Life = TimeSpan.FromDays(90);

    [Fact]
    public void Renewal_starts_at_the_written_margin_when_it_leaves_a_third_otherwise_at_the_window_or_computed_lead()
    {
        var window = new VentanaDeRenovacionSugerida(NotAfter.AddDays(-22), NotAfter, new Uri("https://ca.example/ari"));

        // 20 of 90 days leaves more than a third: it governs, even over the CA's window.
        Assert.Equal(NotAfter.AddDays(-20), CertificateRenewalPolicy.ResolveRenewFrom(NotAfter, Life, 20, window));
        // 70 of 90 would eat into the last third: the window wins, and without one two thirds of the life.
        Assert.Equal(window.DesdeUtc, CertificateRenewalPolicy.ResolveRenewFrom(NotAfter, Life, 70, window));
        Assert.Equal(NotAfter.AddDays(-60), CertificateRenewalPolicy.ResolveRenewFrom(NotAfter, Life, 70, null));
        // No margin, or one longer than the life: a sixth of the life.
        Assert.Equal(NotAfter.AddDays(-15), CertificateRenewalPolicy.ResolveRenewFrom(NotAfter, Life, null, null));
        Assert.Equal(NotAfter.AddDays(-15), CertificateRenewalPolicy.ResolveRenewFrom(NotAfter, Life, 400, null));
        // The life is measured to the minute; with no start it is six times the margin.
        Assert.Equal(Life, CertificateRenewalPolicy.ResolveLife(NotAfter - Life + TimeSpan.FromSeconds(59), NotAfter.AddSeconds(30), 15));
        Assert.Equal(TimeSpan.FromDays(90), CertificateRenewalPolicy.ResolveLife(null, NotAfter, 15));
    }

    [Fact]
    public void Issuance_advances_on_success_rolls_back_once_deploying_and_fails_earlier()
    {
        var path = new List<CertificateJobState> { CertificateJobState.Pending };
        while (!IssuanceStateMachine.IsTerminal(path[^1]))
            path.Add(IssuanceStateMachine.Next(path[^1], StepOutcome.Success));
        Assert.Equal(
            [CertificateJobState.Pending, CertificateJobState.ValidatingDomain, CertificateJobState.Issuing,
             CertificateJobState.Deploying, CertificateJobState.Verifying, CertificateJobState.Committed], path);

        Assert.Equal(CertificateJobState.RolledBack, IssuanceStateMachine.Next(CertificateJobState.Deploying, StepOutcome.Failure));
        Assert.Equal(CertificateJobState.RolledBack, IssuanceStateMachine.Next(CertificateJobState.Verifying, StepOutcome.Failure));
        Assert.Equal(CertificateJobState.Failed, IssuanceStateMachine.Next(CertificateJobState.Issuing, StepOutcome.Failure));
        Assert.Throws<InvalidOperationException>(() => IssuanceStateMachine.Next(CertificateJobState.RolledBack, StepOutcome.Success));
    }

    [Fact]
    public void Authorization_covers_names_below_a_domain_but_never_across_a_public_suffix()
    {
        // The public suffix list comes from /usr/share/publicsuffix (Debian's publicsuffix package).
        var auth = new AutorizacionDeDominios(false,
        [
            new DominioAutorizado("example.co.uk", false, true),
            new DominioAutorizado("co.uk", false, true),
            new DominioAutorizado("shop.example.com", false, false),
            new DominioAutorizado("192.0.2.10", true, false),
        ]);

        Assert.True(auth.Cubre("a.b.Example.co.uk."));
        Assert.True(auth.Cubre("*.example.co.uk"));
        Assert.Equal("example.co.uk", auth.QuienLoCubre("www.example.co.uk"));
        // co.uk is itself a public suffix: it covers nothing under it.
        Assert.False(auth.Cubre("other.co.uk"));
        Assert.False(auth.Cubre("badexample.co.uk"));
        // Without subdomains only the exact name; no service names; addresses by exact canonical text.
        Assert.True(auth.Cubre("shop.example.com"));
        Assert.False(auth.Cubre("*.shop.example.com"));
        Assert.False(auth.Cubre("_acme-challenge.example.co.uk"));
        Assert.True(auth.Cubre("192.0.2.10"));
        Assert.False(auth.Cubre("192.0.2.11"));
        Assert.Equal("other.co.uk", auth.PrimeroSinCubrir(["www.example.co.uk", "other.co.uk", "x.co.uk"]));
    }
}
