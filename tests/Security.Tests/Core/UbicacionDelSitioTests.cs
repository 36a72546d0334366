using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Security.Tests.Core;

public sealed class UbicacionDelSitioTests
{
    [Fact]
    public void Connection_gives_the_site_location_only_for_fields_the_target_kind_lets_it_give()
    {
        // Apache declares the Docker container as a site field the connection may also set.
        Assert.True(UbicacionDelSitio.LaAdmite("apache"));
        Assert.Equal(new Dictionary<string, string> { ["container"] = "web-1" },
            UbicacionDelSitio.DeLaConexion("Apache", """{"Container":"  web-1 ","reloadCommand":"apachectl -k graceful"}"""));
        Assert.Empty(UbicacionDelSitio.DeLaConexion("Apache", "not json"));

        // Kubernetes places sites by namespace, but only the site says it, never the connection.
        Assert.True(UbicacionDelSitio.LaAdmite("Kubernetes"));
        Assert.Empty(UbicacionDelSitio.DeLaConexion("Kubernetes", """{"namespace":"prod"}"""));

        // A kind the catalog does not declare has no site location at all.
        Assert.False(UbicacionDelSitio.LaAdmite("Generic"));
        Assert.Empty(UbicacionDelSitio.DeLaConexion("Generic", """{"container":"web-1"}"""));
        Assert.Contains("no sitúa sus sitios", UbicacionDelSitio.MotivoDelComando("Generic", new Dictionary<string, string> { ["container"] = "web-1" }));
    }

    [Fact]
    public void Site_location_must_use_declared_fields_options_and_shapes_and_then_overrides_the_connection()
    {
        var vip = new Dictionary<string, string> { ["consumer"] = "vip" };
        // The VIP is required only while the consumer is Vip; unknown keys and bad options are refused.
        Assert.Contains("Falta «VIP»", UbicacionDelSitio.MotivoDelComando("FortiGate", vip));
        Assert.Null(UbicacionDelSitio.MotivoDelComando("FortiGate", new Dictionary<string, string> { ["consumer"] = "AdminGui" }));
        Assert.NotNull(UbicacionDelSitio.MotivoDelComando("FortiGate", new Dictionary<string, string> { ["consumer"] = "Ssh" }));
        Assert.NotNull(UbicacionDelSitio.MotivoDelComando("FortiGate", new Dictionary<string, string> { ["consumer"] = "AdminGui", ["policy"] = "p" }));
        Assert.NotNull(UbicacionDelSitio.MotivoDelComando("Apache", new Dictionary<string, string> { ["container"] = "web 1; rm -rf /" }));

        var binding = new TargetBinding("agent", "FortiGate", "www", "www.example.com", 443)
        {
            Site = new SiteDeployOptions("", "", "", false) { Ubicacion = new Dictionary<string, string> { ["consumer"] = " vip ", ["vip"] = "vs-www" } },
        };
        Assert.Equal("""{"host":"fw","consumer":"Vip","vip":"vs-www"}""",
            UbicacionDelSitio.ConLaDelSitio("""{"host":"fw","Consumer":"AdminGui"}""", binding));

        var bad = binding with { Site = binding.Site! with { Ubicacion = vip } };
        var refused = Assert.Throws<TargetOperationFailedException>(() => UbicacionDelSitio.ConLaDelSitio("{}", bad));
        Assert.Equal(TargetFailureTokens.UbicacionDelSitioNoValida, refused.Published);
    }
}
