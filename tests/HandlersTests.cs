using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent.Challenges;
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Stubs.WindowsHost;

public class HandlersTests
{
    internal static string Vault(object entries)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vault.json");
        File.WriteAllText(path, JsonSerializer.Serialize(entries));
        return path;
    }

    internal static string HostSettings()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "host.json"),
            """{ "Templates": { "WebServer": "Issue", "Approval": "Pending" }, "Sites": ["Default Web Site"] }""");
        return Path.Combine(dir, "host.json");
    }

    [Fact]
    public void InternalCaIssuesForTheCsrOrSaysWhyNot()
    {
        var store = new FileSecretStore(Vault(new Dictionary<string, object> { ["adcs"] = new { Host = "ca01" } }));
        var handler = new IssueFromInternalCaHandler(store, new StandInWindowsHost(HostSettings()));
        using var key = RSA.Create(2048);
        var csr = Convert.ToBase64String(new CertificateRequest("CN=app.corp", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequest());
        AdCsAgentIssuance Issue(string template, string vaultKey = "adcs", string? csrText = null)
            => JsonSerializer.Deserialize<AdCsAgentIssuance>(handler.HandleAsync(
                new IssueFromInternalCaCommand(csrText ?? csr, vaultKey, @"ca01\Corp CA", template), default).Result.PayloadJson!)!;

        var issued = Issue("WebServer");
        using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(issued.CertificateBase64!));
        Assert.Equal("CN=app.corp", cert.Subject);
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), cert.PublicKey.ExportSubjectPublicKeyInfo());
        Assert.NotNull(issued.RequestNumber);
        Assert.Equal("ADCS_PENDING_APPROVAL", Issue("Approval").FailureCode);
        Assert.Equal("ADCS_DENIED", Issue("Unpublished").FailureCode);
        Assert.Equal("ADCS_UNPARSABLE", Issue("WebServer", csrText: "%%").FailureCode);
        Assert.Equal("ADCS_UNREACHABLE", Issue("WebServer", vaultKey: "nope").FailureCode);
    }

    [Fact]
    public async Task HttpChallengePublishesRemovesAndRefusesUnsafeTokens()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var handler = new PublishHttpChallengeHandler(new HttpChallengeWriter());
        var file = Path.Combine(root, ".well-known", "acme-challenge", "tok_EN-1");

        Assert.True((await handler.HandleAsync(new("Nginx", root, "tok_EN-1", "tok_EN-1.abc", false), default)).Success);
        Assert.Equal("tok_EN-1.abc", File.ReadAllText(file));
        Assert.True((await handler.HandleAsync(new("Nginx", root, "tok_EN-1", "", true), default)).Success);
        Assert.False(File.Exists(file));
        Assert.Equal("HTTP_CHALLENGE_TOKEN_INVALID", (await handler.HandleAsync(new("Nginx", root, "../x", "k", false), default)).Message);
        Assert.Equal("HTTP_CHALLENGE_WEBROOT_MISSING", (await handler.HandleAsync(new("Nginx", " ", "t", "k", false), default)).Message);
    }

    [Fact]
    public void ReprofileActivationDecidesLaunchesAndClassifies()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal("ACTIVATION_UNAVAILABLE", ReprofileActivationPolicy.Decide(null, "linux-x64", now).Disposition);
        Assert.Equal("ACTIVATION_UNAVAILABLE", ReprofileActivationPolicy.Decide(new("run.sh", null), "osx-arm64", now).Disposition);
        Assert.Equal("ACTIVATION_DEFERRED", ReprofileActivationPolicy.Decide(new("run.sh", now.AddHours(1)), "linux-x64", now).Disposition);
        Assert.Equal("ACTIVATION_STARTED", ReprofileActivationPolicy.Decide(new("run.sh", now), "win-x64", now).Disposition);

        var linux = ReprofileActivationLaunchPlan.For("linux-x64", "/opt/run.sh", "unit1");
        Assert.Equal("systemd-run", linux.FileName);
        Assert.Contains("--unit=unit1", linux.Arguments);
        Assert.Equal("/opt/run.sh", linux.Arguments[^1]);
        Assert.Equal("powershell.exe", ReprofileActivationLaunchPlan.For("win-x64", @"C:\run.ps1", "u").FileName);

        Assert.Equal("ACTIVATED", ReprofileActivationMarkers.Classify(0, "x committed at package 1.2"));
        Assert.Equal("ROLLED_BACK", ReprofileActivationMarkers.Classify(1, "committed at package\nReplacement failed; restored"));
        Assert.Equal("ROLLBACK_FAILED", ReprofileActivationMarkers.Classify(1, "Agent maintenance failed"));
        Assert.Equal("FAILED_BEFORE_SWAP", ReprofileActivationMarkers.Classify(3, "committed at package"));
        Assert.Equal("UNKNOWN", ReprofileActivationMarkers.Classify(0, ""));
    }
}
