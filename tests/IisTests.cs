using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Agent.Handlers;
using Agent.Installers.Iis;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Stubs.WindowsHost;

/// <summary>El despliegue a IIS por WS-Man contra el host Windows de reemplazo.</summary>
public class IisTests
{
    private readonly string _settings = HandlersTests.HostSettings();
    private readonly string _state = Directory.CreateTempSubdirectory().FullName;
    private readonly TestCert _first = TestCert.Make("localhost"), _second = TestCert.Make("localhost");

    private (DeployCertificateHandler Handler, IisTargetInstaller Installer, SecretLeaseBroker Broker) Setup(StandInWindowsHost host)
    {
        var broker = new SecretLeaseBroker(new FileSecretStore(HandlersTests.Vault(new Dictionary<string, object>
        {
            ["iis-conn:Default Web Site"] = new { Mode = "WsMan", Host = "win01" }, ["keys/1"] = _first.KeyPem, ["keys/2"] = _second.KeyPem,
        })));
        var installer = new IisTargetInstaller(new IisOpsFactory(host), broker);
        return (new DeployCertificateHandler([installer], broker, new ServedCertificateProbe(), (_, _) => Task.CompletedTask), installer, broker);
    }

    private static DeployCertificateCommand Deploy(TestCert cert, string keyRef, int port)
        => new(new TargetBinding(null, "iis", "Default Web Site", "localhost", port), new CertificateMaterial(cert.CertPem, null, keyRef),
            new ExpectedCertificate("", cert.Sha256));

    [Fact]
    public async Task DeployImportsBindsAndServesThenReplacesTheBinding()
    {
        var port = KubernetesTests.FreePort();
        var (handler, _, _) = Setup(new StandInWindowsHost(_settings, _state));

        var first = await handler.HandleAsync(Deploy(_first, "keys/1", port), default);
        Assert.True(first.Success, first.Message);
        Assert.Equal("iis-binding-v1:none", first.BackupReference);
        Assert.Equal(_first.Sha256, first.ObservedEndpoint!.Sha256Thumbprint);

        var second = await handler.HandleAsync(Deploy(_second, "keys/2", port), default);
        Assert.True(second.Success, second.Message);
        Assert.Equal("iis-binding-v1:" + _first.Cert.Thumbprint, second.BackupReference);
        Assert.Equal(_first.Sha256, second.Steps.Single(s => s.Step == "Backup").Detail);
        Assert.Equal(_second.Sha256, await ServedCertificateProbe.GetServedThumbprintAsync("localhost", port, default));
    }

    [Fact]
    public async Task AFailedDeployRestoresThePreviousBindingOrRemovesANewOne()
    {
        var port = KubernetesTests.FreePort();
        var (handler, _, _) = Setup(new StandInWindowsHost(_settings, _state));
        Assert.True((await handler.HandleAsync(Deploy(_first, "keys/1", port), default)).Success);

        // Otro proceso del host, con la configuración ya leída, sigue sirviendo el puerto: el
        // verify de este despliegue ve el certificado anterior y corre el rollback.
        var stale = new StandInWindowsHost(_settings, _state);
        var (again, installer, broker) = Setup(stale);
        var failed = await again.HandleAsync(Deploy(_second, "keys/2", port), default);
        Assert.False(failed.Success);
        Assert.True(failed.RollbackVerified);
        await using (var ops = await new IisOpsFactory(stale).OpenAsync(new IisConnection(IisExecutionMode.WsMan, "win01"), default))
            Assert.Equal(_first.Cert.Thumbprint, await ops.GetBoundThumbprintAsync("Default Web Site", "localhost", port, default));

        var (busyPort, _) = _first.Serve();
        var none = await again.HandleAsync(Deploy(_second, "keys/2", busyPort), default);
        Assert.False(none.Success);
        Assert.True(none.RollbackVerified);
        using (broker.Open("iis", "Default Web Site", SecretLeaseOperation.RollbackVerify))
            Assert.True(await installer.IsRollbackStateRestoredAsync(Deploy(_second, "", busyPort).Binding, new InstallBackup("iis-binding-v1:none", null), default));
    }

    [Fact]
    public async Task BackupReferenceIsReadBackByRollbackAndRestoredStateCheck()
    {
        var port = KubernetesTests.FreePort();
        var host = new StandInWindowsHost(_settings, _state);
        var (_, installer, broker) = Setup(host);
        var binding = Deploy(_first, "", port).Binding;
        using var lease = broker.Open("iis", "Default Web Site", SecretLeaseOperation.Rollback);
        await using var ops = await new IisOpsFactory(host).OpenAsync(new IisConnection(IisExecutionMode.WsMan, "win01"), default);
        var store = await ops.ImportPfxAsync(_first.Cert.Export(X509ContentType.Pfx, ""), "", default);

        // sin discriminador se usa la huella previa del respaldo
        await installer.RollbackAsync(binding, new InstallBackup("legacy", store), default);
        Assert.Equal(store, await ops.GetBoundThumbprintAsync("Default Web Site", "localhost", port, default));
        Assert.True(await installer.IsRollbackStateRestoredAsync(binding, new InstallBackup("iis-binding-v1:" + store, null), default));
        Assert.False(await installer.IsRollbackStateRestoredAsync(binding, new InstallBackup("iis-binding-v1:none", null), default));

        await installer.RollbackAsync(binding, new InstallBackup("iis-binding-v1:none", _first.Sha256), default);
        Assert.Null(await ops.GetBoundThumbprintAsync("Default Web Site", "localhost", port, default));
    }

    [Fact]
    public async Task TestConnectionToAnEndpointThatNeverHandshakesAnswersTimeout()
    {
        // acepta TCP y nunca responde al handshake: la sonda agota su límite de 10 s
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;
        var host = new StandInWindowsHost(_settings, _state);
        var (_, installer, broker) = Setup(host);
        await using (var ops = await new IisOpsFactory(host).OpenAsync(new IisConnection(IisExecutionMode.WsMan, "win01"), default))
            await ops.BindAsync("Default Web Site", "localhost", port, await ops.ImportPfxAsync(_first.Cert.Export(X509ContentType.Pfx, ""), "", default), default);

        // el límite de quien llama, más largo, solo evita que la prueba se cuelgue si la sonda no tiene el suyo
        using var caller = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using (broker.Open("iis", "Default Web Site", SecretLeaseOperation.TestConnection))
            Assert.Equal("tls-endpoint-timeout", (await ((IConnectionTester)installer).TestAsync(new ConnectionTestTarget("Default Web Site", "localhost", port), caller.Token)).Detail);
        silent.Stop();
    }

    [Fact]
    public void ParseBindingsReadsSiteHostAndPort()
    {
        var parsed = IisPowerShell.ParseBindings("Default Web Site\t*:443:www.example.test\r\nShop\t[::]:8443:\nnoise\nBad\t*:x:h\n");
        Assert.Equal([new IisHttpsBinding("Default Web Site", "www.example.test", 443), new IisHttpsBinding("Shop", "", 8443)], parsed);
    }

    [Fact]
    public async Task EnumerationListsEachHttpsEndpointOnceAndNothingForAnUnboundOne()
    {
        File.WriteAllText(_settings, """{ "Templates": {}, "Sites": ["Default Web Site", "Shop"] }""");
        var host = new StandInWindowsHost(_settings, _state);
        var (_, installer, broker) = Setup(host);
        await using (var ops = await new IisOpsFactory(host).OpenAsync(new IisConnection(IisExecutionMode.WsMan, "win01"), default))
        {
            var store = await ops.ImportPfxAsync(_first.Cert.Export(X509ContentType.Pfx, ""), "", default);
            await ops.BindAsync("Default Web Site", "localhost", 1443, store, default);
            await ops.BindAsync("Shop", "LOCALHOST", 1443, store, default);
            await ops.BindAsync("Shop", "", 1444, store, default);
            await ops.BindAsync("Shop", "api.example.test", 1445, store, default);
        }

        using var lease = broker.Open("iis", "Default Web Site", SecretLeaseOperation.EnumerateEndpoints);
        var found = await installer.EnumerateEndpointsAsync(new TargetEndpointQuery("Default Web Site", "localhost", 1443), default);
        Assert.Equal([new EnumeratedTargetEndpoint("Default Web Site", "localhost", 1443), new EnumeratedTargetEndpoint("Shop", "api.example.test", 1445)], found);
        Assert.Empty(await installer.EnumerateEndpointsAsync(new TargetEndpointQuery("Default Web Site", "localhost", 1999), default));
    }
}
