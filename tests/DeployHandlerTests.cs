/*
 * Drives DeployCertificateHandler with an in-memory installer whose served thumbprint starts as
 * OLD. The tests check that preflight failures stop before any backup, that a failed verify rolls
 * back and re-verifies, that unreachable endpoints force manual intervention, and that every
 * secret read stays inside the lease opened for that step.
 */
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

/// <summary>Reglas del handler de despliegue, con un instalador de prueba que sirve una huella en memoria.</summary>
public class DeployHandlerTests
{
    private sealed class FakeInstaller(IPluginVault vault) : ITargetInstaller
    {
        /// <summary>
        /// Served is the thumbprint the endpoint presents: Backup saves it, Install and Rollback
        /// set it, and Verify compares against it.
        /// </summary>
        public string? Served = "OLD";
        public bool BreakInstall;
        public readonly List<string> Calls = [];
        public string TargetType => "Fake";

        public Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
        {
            Calls.Add("backup");
            return Task.FromResult(new InstallBackup("fake:" + b.SiteName, Served));
        }

        public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
        {
            Calls.Add("install:" + b.Hostname);
            // Reads the key and this site's connection record through the current lease, then
            // tries another type's record; the refusal with UnauthorizedAccessException is
            // recorded in Calls.
            await vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
            await vault.Lease.ReadAsync("fake-conn:" + b.SiteName, ct);
            try { await vault.Lease.ReadAsync("other-conn:site1", ct); }
            catch (UnauthorizedAccessException) { Calls.Add("other-type-refused"); }
            // BreakInstall makes the endpoint present a value that matches no thumbprint, so
            // Verify fails.
            Served = BreakInstall ? "BROKEN" : TestCert.Sha256Of(material.CertificatePem);
        }

        public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

        public Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
        {
            var ok = string.Equals(Served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return Task.FromResult(new VerifyResult(ok, Served, ok ? null : "served-thumbprint-mismatch"));
        }

        public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
        {
            Calls.Add("rollback");
            Served = backup.PreviousThumbprint;
            return Task.CompletedTask;
        }
    }

    private sealed class NoObserver : IServedEndpointObserver
    {
        public Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct)
            => Task.FromResult(new ServedCertificateObservation(null, null, DateTimeOffset.UtcNow));
    }

    private static (DeployCertificateHandler, FakeInstaller, SecretLeaseBroker) Setup(TestCert cert)
    {
        // The vault holds the key under keys/web, two fake-conn records for sites site1 and other,
        // and one other-conn record that Fake leases should not reach.
        var broker = new SecretLeaseBroker(new FileSecretStore(HandlersTests.Vault(new Dictionary<string, object>
        {
            ["keys/web"] = cert.KeyPem, ["fake-conn:site1"] = new { Url = "x" }, ["fake-conn:other"] = "y", ["other-conn:site1"] = "z",
        })));
        var installer = new FakeInstaller(broker);
        // The handler gets the single installer, the broker, an observer that sees nothing and a
        // callback that completes at once.
        return (new DeployCertificateHandler([installer], broker, new NoObserver(), (_, _) => Task.CompletedTask), installer, broker);
    }

    private static DeployCertificateCommand Command(TestCert cert, params DeployEndpoint[] endpoints)
        => new(new TargetBinding(null, "fake", "site1", "www.example.test", 443),
            new CertificateMaterial(cert.CertPem, null, "keys/web"), new ExpectedCertificate("", cert.Sha256), endpoints);

    [Fact]
    public async Task FailedPreflightStopsBeforeAnyBackup()
    {
        var expired = TestCert.Make("www.example.test", daysFromNow: -60);
        var (handler, installer, _) = Setup(expired);
        var result = await handler.HandleAsync(Command(expired), default);
        Assert.False(result.Success);
        // Only the preflight step is reported, and the installer is never called, not even for a
        // backup.
        Assert.Equal("certificate-expired", Assert.Single(result.Steps).Detail);
        Assert.Empty(installer.Calls);

        var other = TestCert.Make("www.example.test");
        // The certificate is still expired, yet the detail is the thumbprint mismatch, so that
        // check runs before the expiry check.
        result = await handler.HandleAsync(Command(expired) with { Expected = new ExpectedCertificate("", other.Sha256) }, default);
        Assert.Equal("certificate-thumbprint-mismatch", Assert.Single(result.Steps).Detail);
    }

    [Fact]
    public async Task FailedVerifyRollsBackAndVerifiesTheRestoredState()
    {
        var cert = TestCert.Make("www.example.test");
        var (handler, installer, _) = Setup(cert);
        installer.BreakInstall = true;
        var result = await handler.HandleAsync(Command(cert), default);

        Assert.False(result.Success);
        // The detail carries the value actually served and the retry count.
        Assert.Equal("served-thumbprint-mismatch=BROKEN;retries=3", result.Steps.Single(s => s.Step == "Verify").Detail);
        Assert.Contains("rollback", installer.Calls);
        Assert.True(result.Steps.Single(s => s.Step == "RollbackVerify").Success);
        Assert.Equal("OLD", installer.Served);
        Assert.True(result.RollbackVerified);
        Assert.False(result.RequiresManualIntervention);
    }

    [Fact]
    public async Task EndpointsTheRollbackCannotReachForceManualIntervention()
    {
        var cert = TestCert.Make("www.example.test");
        var (handler, installer, _) = Setup(cert);
        installer.BreakInstall = true;
        var result = await handler.HandleAsync(Command(cert,
            new DeployEndpoint(null, "www.example.test", 443), new DeployEndpoint(null, "api.example.test", 443)), default);

        // The filter keeps only backup and install calls: one backup for the command, then one
        // install per endpoint in the given order.
        Assert.Equal(["backup", "install:www.example.test", "install:api.example.test"], installer.Calls.Where(c => c.StartsWith('b') || c.StartsWith('i')));
        // With one backup for two endpoints, the handler reports one endpoint it could not revert
        // and asks for manual intervention.
        Assert.Equal("unreverted-endpoints=1", result.Steps.Single(s => s.Step == "RollbackReach").Detail);
        Assert.False(result.RollbackVerified);
        Assert.True(result.RequiresManualIntervention);
    }

    [Fact]
    public async Task EachOperationReadsOnlyInsideItsOwnLease()
    {
        var cert = TestCert.Make("www.example.test");
        var (handler, installer, broker) = Setup(cert);
        // un endpoint de otro sitio del mismo tipo lee su propio registro de conexión
        var result = await handler.HandleAsync(Command(cert,
            new DeployEndpoint(null, "www.example.test", 443), new DeployEndpoint("other", "api.example.test", 443)), default);

        Assert.True(result.Success, result.Message);
        // Each of the two installs tried the other-conn record and was refused.
        Assert.Equal(2, installer.Calls.Count(c => c == "other-type-refused"));
        // After the operation no lease is open, so asking the broker for one throws.
        Assert.Throws<InvalidOperationException>(() => broker.Lease);
        var handle = broker.Open("fake", "site1", SecretLeaseOperation.Backup);
        var lease = handle.Lease;
        Assert.NotNull(await lease.ReadAsync("fake-conn:site1", default));
        // A lease opened for site1 still reads the other site's fake-conn record, but a Backup
        // lease cannot read the private key; after the handle is disposed, the same lease object
        // throws ObjectDisposedException.
        Assert.NotNull(await lease.ReadAsync("fake-conn:other", default));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => lease.ReadAsync("keys/web", default));
        handle.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => lease.ReadAsync("fake-conn:site1", default));
    }
}
