using System.Diagnostics;
using System.Reflection;
using Agent.Handlers;
using Agent.Installers.FileReload;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

/// <summary>
/// El despliegue a nginx, Apache y HAProxy de Debian, en puertos de loopback, con el instalador
/// unido como en el ejemplo. Necesita root y los paquetes nginx, apache2 y haproxy (.ci/run los instala).
/// </summary>
public class FileReloadTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly TestCert _old = TestCert.Make("localhost"), _a = Cert(), _b = Cert(), _c = Cert();
    private readonly TestCert _d = TestCert.Make("new.localhost.test", ["new.localhost.test", "localhost"]);

    private static TestCert Cert() => TestCert.Make("localhost", ["localhost", "www.localhost.test", "api.localhost.test"]);

    internal static void Sh(string command)
    {
        using var p = Process.Start("/bin/sh", ["-c", command + " >/dev/null 2>&1"]);
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, command);
    }

    private string Old(string ext)
    {
        File.WriteAllText($"{_dir}/old.crt", _old.CertPem);
        File.WriteAllText($"{_dir}/old.key", _old.KeyPem);
        File.WriteAllText($"{_dir}/old.pem", _old.CertPem + "\n" + _old.KeyPem);
        return $"{_dir}/old.{ext}";
    }

    private DeployCertificateHandler Handler(string type, object record)
    {
        var broker = new SecretLeaseBroker(new FileSecretStore(HandlersTests.Vault(new Dictionary<string, object>
        {
            [type.ToLowerInvariant() + "-conn:web"] = record, ["keys/a"] = _a.KeyPem, ["keys/b"] = _b.KeyPem, ["keys/c"] = _c.KeyPem, ["keys/d"] = _d.KeyPem,
        })));
        return new DeployCertificateHandler([new FileReloadTargetInstaller(type, new ShellFileReloadOpsFactory(), broker)], broker, new ServedCertificateProbe());
    }

    private DeployCertificateCommand Deploy(string type, TestCert cert, string key, int port)
        => new(new TargetBinding(null, type, "web", "localhost", port), new CertificateMaterial(cert.CertPem, null, key), new ExpectedCertificate("", cert.Sha256));

    /// <summary>Lo que sirve el puerto una vez que los procesos viejos del servidor terminaron de irse.</summary>
    private static async Task<string?> Served(int port, string expected)
    {
        string? served = null;
        for (var i = 0; i < 20 && served != expected; i++, await Task.Delay(250))
            served = await ServedCertificateProbe.GetServedThumbprintAsync("localhost", port, default);
        return served;
    }

    [Fact]
    public async Task NginxDeployRewritesReloadsReplacesRollsBackAndProvisions()
    {
        Sh("nginx -s stop; sleep 1; true");
        File.WriteAllText("/etc/nginx/sites-enabled/clmtest.conf",
            $"server {{\n    listen 127.0.0.1:18443 ssl;\n    server_name localhost www.localhost.test;\n    ssl_certificate {Old("crt")};\n"
            + $"    ssl_certificate_key {_dir}/old.key;\n}}\n\nserver {{\n    listen 127.0.0.1:18080;\n    server_name api.localhost.test;\n}}\n");
        Sh("rm -f /etc/nginx/sites-enabled/localhost-1844*; nginx");
        try
        {
            var record = new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs" };
            var handler = Handler("Nginx", record);
            var first = await handler.HandleAsync(Deploy("Nginx", _a, "keys/a", 18443), default);
            Assert.True(first.Success, string.Join(" | ", first.Steps));
            Assert.Equal(["api.localhost.test"], first.CoveredNamesWithoutTls);
            Assert.Equal(_a.Sha256, await Served(18443, _a.Sha256));
            Assert.Equal(_a.CertPem.Trim(), File.ReadAllText(_dir + "/certs/localhost.crt").Trim());

            var second = await handler.HandleAsync(Deploy("Nginx", _b, "keys/b", 18443), default);
            Assert.True(second.Success, string.Join(" | ", second.Steps));
            Assert.Equal(_b.Sha256, await Served(18443, _b.Sha256));

            // una recarga que no surte efecto: el verify falla y el rollback deja el certificado anterior
            var noReload = Handler("Nginx", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ReloadCommand = "true" });
            var failed = await noReload.HandleAsync(Deploy("Nginx", _c, "keys/c", 18443), default);
            Assert.False(failed.Success);
            Assert.True(failed.RollbackVerified, string.Join(" | ", failed.Steps));
            Assert.Equal(_b.CertPem.Trim(), File.ReadAllText(_dir + "/certs/localhost.crt").Trim());

            // un puerto que ningún bloque sirve recibe su bloque; un despliegue fallido lo quita
            var provisionNoReload = Handler("Nginx", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ShouldProvisionEndpoint = true, ReloadCommand = "true" });
            var undone = await provisionNoReload.HandleAsync(Deploy("Nginx", _d, "keys/d", 18445), default);
            Assert.True(undone.RollbackVerified, string.Join(" | ", undone.Steps));
            Assert.False(File.Exists("/etc/nginx/sites-available/localhost-18445.conf"));
            var provision = Handler("Nginx", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ShouldProvisionEndpoint = true });
            var provisioned = await provision.HandleAsync(Deploy("Nginx", _d, "keys/d", 18444), default);
            Assert.True(provisioned.Success, string.Join(" | ", provisioned.Steps));
            Assert.Equal(_d.Sha256, await Served(18444, _d.Sha256));
            Assert.True(File.Exists("/etc/nginx/sites-available/localhost-18444.conf"));

            // una escritura que falla entre el link y el sello del marcador: la reversión no deja el link colgando
            var cut = new NginxEndpointProvisioner(DispatchProxy.Create<IFileReloadOps, SealWriteFails>());
            var files = new CertificateFileSet(_dir + "/certs/localhost.crt", _dir + "/certs/private/localhost.key", null, true);
            await Assert.ThrowsAsync<IOException>(() => cut.EnsureAsync("localhost", 18446, files, default));
            Assert.True(await cut.UndoAsync("localhost", 18446, default));
            Sh("nginx -t");
        }
        finally
        {
            Sh("nginx -s stop; rm -f /etc/nginx/sites-enabled/clmtest.conf /etc/nginx/sites-*/localhost-1844*");
        }
    }

    [Fact]
    public async Task ApacheDeployRewritesTheVhostReloadsReplacesAndRollsBack()
    {
        Sh("apachectl -k stop; sleep 1; a2enmod -q ssl");
        File.WriteAllText("/etc/apache2/sites-enabled/clmtest.conf",
            $"Listen 127.0.0.1:18543\n<VirtualHost 127.0.0.1:18543>\n    ServerName localhost\n    ServerAlias www.localhost.test\n    SSLEngine on\n"
            + $"    SSLCertificateFile {Old("crt")}\n    SSLCertificateKeyFile {_dir}/old.key\n</VirtualHost>\n"
            + "<VirtualHost *:80>\n    ServerName api.localhost.test\n</VirtualHost>\n");
        Sh("apachectl start");
        try
        {
            var handler = Handler("Apache", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs" });
            var first = await handler.HandleAsync(Deploy("Apache", _a, "keys/a", 18543), default);
            Assert.True(first.Success, string.Join(" | ", first.Steps));
            Assert.Equal(["api.localhost.test"], first.CoveredNamesWithoutTls);
            Assert.Equal(_a.Sha256, await Served(18543, _a.Sha256));
            Assert.Contains($"SSLCertificateFile \"{_dir}/certs/localhost.crt\"", File.ReadAllText("/etc/apache2/sites-enabled/clmtest.conf"));

            Assert.True((await handler.HandleAsync(Deploy("Apache", _b, "keys/b", 18543), default)).Success);
            Assert.Equal(_b.Sha256, await Served(18543, _b.Sha256));

            var noReload = Handler("Apache", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ReloadCommand = "true" });
            var failed = await noReload.HandleAsync(Deploy("Apache", _c, "keys/c", 18543), default);
            Assert.True(failed.RollbackVerified, string.Join(" | ", failed.Steps));
            Assert.Equal(_b.CertPem.Trim(), File.ReadAllText(_dir + "/certs/localhost.crt").Trim());
        }
        finally
        {
            Sh("apachectl -k stop; rm -f /etc/apache2/sites-enabled/clmtest.conf");
        }
    }

    [Fact]
    public async Task HAProxyDeployWritesTheBundleRepointsTheBindAndRollsBackTheBundle()
    {
        const string cfg = "/etc/haproxy/haproxy.cfg";
        var original = File.ReadAllText(cfg);
        File.WriteAllText(cfg, original + $"\nfrontend clmtest\n    mode http\n    bind 127.0.0.1:18643 ssl crt {Old("pem")}\n    http-request return status 200\n");
        try
        {
            Sh($"mkdir -p /run/haproxy && haproxy -W -D -f {cfg} -p {_dir}/haproxy.pid");
            var reload = $"kill -USR2 $(cat {_dir}/haproxy.pid)";
            var plain = Handler("HAProxy", new { CertPath = _dir + "/old.pem", ReloadCommand = reload, ConfigTestCommand = "haproxy -c -f " + cfg });
            Assert.True((await plain.HandleAsync(Deploy("HAProxy", _a, "keys/a", 18643), default)).Success);
            Assert.Equal(_a.Sha256, await Served(18643, _a.Sha256));
            Assert.Contains(_a.KeyPem.Trim(), File.ReadAllText(_dir + "/old.pem"));
            Assert.DoesNotContain(Directory.GetFiles(ApacheVhostRewriter.StateDirectory + "/backups"), f => File.ReadAllText(f).Contains(_old.KeyPem.Trim()));

            var handler = Handler("HAProxy", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ReloadCommand = reload });
            Assert.True((await handler.HandleAsync(Deploy("HAProxy", _b, "keys/b", 18643), default)).Success);
            Assert.Equal(_b.Sha256, await Served(18643, _b.Sha256));
            Assert.Contains($"crt {_dir}/certs/localhost.pem", File.ReadAllText(cfg));

            var noReload = Handler("HAProxy", new { UsesCanonicalPaths = true, CertDirectory = _dir + "/certs", ReloadCommand = "true", ConfigTestCommand = "haproxy -c -f " + cfg });
            var failed = await noReload.HandleAsync(Deploy("HAProxy", _c, "keys/c", 18643), default);
            Assert.Contains(new AgentStepResult("PreflightConfigTest", true), failed.Steps);
            Assert.True(failed.RollbackVerified, string.Join(" | ", failed.Steps));
            Assert.StartsWith(_b.CertPem.Trim(), File.ReadAllText(_dir + "/certs/localhost.pem"));
        }
        finally
        {
            File.WriteAllText(cfg, original);
            Sh($"kill $(cat {_dir}/haproxy.pid)");
        }
    }
}

/// <summary>Las operaciones de la shell, salvo la escritura que sella el marcador del aprovisionador de nginx, que falla.</summary>
public class SealWriteFails : DispatchProxy
{
    private readonly IFileReloadOps _inner = new ShellFileReloadOps();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
        => method!.Name == nameof(IFileReloadOps.WriteFileAsync) && ((string)args![1]!).Contains("enabled-by", StringComparison.Ordinal)
            ? Task.FromException(new IOException("disk full"))
            : method.Invoke(_inner, args);
}
