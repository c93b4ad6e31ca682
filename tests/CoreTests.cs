/*
 * Tests option and alias resolution with field visibility, one-label wildcard coverage, the
 * classification of observed sites against the certificate's names, and the probe that reads the
 * certificate a local TLS listener serves.
 */
using System.Net.Sockets;
using ControlPlane.Core.Contracts.Plugins;
using ControlPlane.Core.Domain;
using ControlPlane.Core.Security;

public class CoreTests
{
    /// <summary>
    /// Builds a Text field that uses its key in several positions, so each test varies only the
    /// options and the visibility condition.
    /// </summary>
    private static FieldSpec Field(string key, IReadOnlyList<FieldOption>? options = null, FieldVisibility? when = null)
        => new(key, key, FieldKind.Text, false, [key], [], false, "", options, VisibleWhen: when);

    [Fact]
    public void PluginFieldsResolveOptionsAndVisibility()
    {
        var mode = Field("mode", [new FieldOption("Ssh", ["remote", "ssh2"]), new FieldOption("Local", [])]);
        var keyPath = Field("keyPath", when: new FieldVisibility("mode", "Ssh"));
        var type = new TargetTypeManifest("Nginx", "Nginx", "web", [ConnectionMethod.Ssh], [mode], [keyPath], [443], [], [],
            "nginx", "nginx", ["linux"], "root", "reload", "restore");

        // ResolveOption matches an option's value or any alias, ignoring case: "ssh" and "SSH2"
        // both give Ssh, and "telnet" gives null.
        Assert.Equal("Ssh", mode.ResolveOption("ssh")!.Value);
        Assert.Equal("Ssh", mode.ResolveOption("SSH2")!.Value);
        Assert.Null(mode.ResolveOption("telnet"));
        // IsVisible first resolves the controlling value through mode's options, so the alias
        // "remote" counts as Ssh and shows keyPath, while "local" resolves to Local and hides it.
        Assert.True(keyPath.IsVisible(type, new Dictionary<string, string?> { ["mode"] = "remote" }));
        Assert.False(keyPath.IsVisible(type, new Dictionary<string, string?> { ["mode"] = "local" }));
        // un valor que ninguna opción resuelve no esconde el campo
        Assert.True(keyPath.IsVisible(type, new Dictionary<string, string?> { ["mode"] = "telnet" }));
    }

    [Theory]
    [InlineData("www.example.com", true)]
    [InlineData("WWW.Example.COM", true)]
    [InlineData("example.com", false)]
    [InlineData("a.b.example.com", false)]
    [InlineData("api.example.org", true)]
    [InlineData("other.example.org", false)]
    public void CoversExactAndOneLabelWildcards(string host, bool covered)
        => Assert.Equal(covered, CertificateEndpointSelection.Covers(["*.example.com", "api.example.org"], host));

    [Fact]
    public void ClasificarSplitsSitesByCoverageTlsAndOwnership()
    {
        string[] names = ["*.example.com"];
        // Classifies a site whose first name is its primary name against the one wildcard name,
        // with an optional destino.
        EstadoDelSitio Of(DirectivasTls? tls, string? destino = null, params string[] nombres)
            => SitiosCubiertos.Clasificar(new SitioObservado(nombres[0], tls, nombres), names, destino);

        Assert.Equal(EstadoDelSitio.NoCubierto, Of(new DirectivasTls("/a.pem", null), null, "other.org"));
        Assert.Equal(EstadoDelSitio.SinTls, Of(null, null, "www.example.com"));
        Assert.Equal(EstadoDelSitio.Ilegible, Of(new DirectivasTls(null, null), null, "www.example.com"));
        // Once the second TLS value is set, the site is Gestionado. With it null, destino decides:
        // if it names one of the site's own names, in any case, the site is Gestionado; if it
        // names a name the site lacks, the site is Adoptable.
        Assert.Equal(EstadoDelSitio.Gestionado, Of(new DirectivasTls("/a.pem", "wildcard.example.com"), null, "www.example.com"));
        Assert.Equal(EstadoDelSitio.Gestionado, Of(new DirectivasTls("/a.pem", null), "API.example.com", "www.example.com", "api.example.com"));
        Assert.Equal(EstadoDelSitio.Adoptable, Of(new DirectivasTls("/a.pem", null), "api.example.com", "www.example.com"));
    }

    [Fact]
    public async Task ProbeReadsTheServedLeafAndThrowsWhenNothingListens()
    {
        var cert = TestCert.Make("localhost");
        var (port, stop) = cert.Serve();
        Assert.Equal(cert.Sha256, await ServedCertificateProbe.GetServedThumbprintAsync("localhost", port, CancellationToken.None));
        var seen = await new ServedCertificateProbe().ObserveAsync("localhost", port, CancellationToken.None);
        Assert.Equal(cert.Sha256, seen.Sha256Thumbprint);
        Assert.NotNull(seen.ObservedRemoteAddress);
        stop.Cancel();
        // With the listener cancelled, nothing accepts on the port, so the probe throws a
        // SocketException instead of returning a thumbprint.
        await Assert.ThrowsAnyAsync<SocketException>(() => ServedCertificateProbe.GetServedThumbprintAsync("127.0.0.1", port, CancellationToken.None));
    }
}
