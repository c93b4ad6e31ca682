// STAND-IN, not the real thing: no Windows host, WinRM service, AD CS or IIS can be had here.
// This IWsManExecutorFactory reads the operation and its arguments from the PowerShell scripts
// the agent sends and computes what the script would print on Windows: it issues by signing the
// script's CSR with its own CA, keeps a stand-in IIS (sites, https bindings, a LocalMachine\My
// store) and serves each bound certificate over TLS on loopback while its process lives.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;

namespace Stubs.WindowsHost;

/// <summary>Templates: name to Issue or Pending (any other is denied); Sites: the IIS sites.</summary>
public sealed record WindowsHostSettings(Dictionary<string, string> Templates, List<string> Sites);

public sealed partial class StandInWindowsHost : IWsManExecutorFactory
{
    private readonly WindowsHostSettings _settings;
    private readonly string _state;
    private readonly X509Certificate2 _ca;

    /// <summary>SHA-256 of the stand-in's WinRM server certificate; an endpoint may pin it.</summary>
    public string WinRmThumbprint { get; }

    /// <param name="stateDirectory">Where the CA, the WinRM certificate and the IIS state persist;
    /// by default WINDOWS_HOST_STUB_STATE, else <c>state</c> beside the settings file.</param>
    public StandInWindowsHost(string settingsPath, string? stateDirectory = null)
    {
        _settings = JsonSerializer.Deserialize<WindowsHostSettings>(File.ReadAllText(settingsPath))!;
        _state = stateDirectory ?? Environment.GetEnvironmentVariable("WINDOWS_HOST_STUB_STATE")
            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath))!, "state");
        Directory.CreateDirectory(_state);
        _ca = LoadOrCreate("ca.pfx", "CN=Stand-in Enterprise CA", ca: true);
        using var winrm = LoadOrCreate("winrm.pfx", "CN=stand-in-winrm", ca: false);
        WinRmThumbprint = Convert.ToHexString(SHA256.HashData(winrm.RawData));
        File.WriteAllText(Path.Combine(_state, "winrm-thumbprint.txt"), WinRmThumbprint + "\n");
        StartIis();
    }

    private X509Certificate2 LoadOrCreate(string file, string subject, bool ca)
    {
        var path = Path.Combine(_state, file);
        if (!File.Exists(path))
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (ca) req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }

    public Task<IRemoteExecutor> ConnectAsync(WsManEndpoint endpoint, CancellationToken ct)
    {
        if (endpoint.PinnedServerThumbprint is { } pin && !string.Equals(pin, WinRmThumbprint, StringComparison.OrdinalIgnoreCase))
            throw new WsManCertificateMismatchException(
                $"The WinRM server at {endpoint.Host}:{endpoint.Port} presented {WinRmThumbprint}, not the pinned {pin}.");
        return Task.FromResult<IRemoteExecutor>(new Session(this));
    }

    private sealed class Session(StandInWindowsHost host) : IRemoteExecutor
    {
        public Task<RemoteExecutionResult> RunAsync(string script, CancellationToken ct)
            => Task.FromResult(script.Contains("certreq.exe", StringComparison.Ordinal) ? host.Certreq(script) : host.RunIis(script));

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A single-quoted PowerShell argument that follows <paramref name="prefix"/>.</summary>
    private static string Arg(string script, string prefix)
    {
        var m = Regex.Match(script, Regex.Escape(prefix) + "'((?:[^']|'')*)'");
        return m.Success ? m.Groups[1].Value.Replace("''", "'") : throw new FormatException("Argument not in script: " + prefix);
    }

    private static RemoteExecutionResult Ok(string stdout) => new(0, stdout, "");

    /// <summary>certreq -submit against the stand-in enterprise CA, with the markers the script prints.</summary>
    private RemoteExecutionResult Certreq(string script)
    {
        var csr = Convert.FromBase64String(Arg(script, "FromBase64String("));
        var template = Arg(script, "-attrib ").Split(':', 2)[1];
        CertificateRequest req;
        try { req = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1); }
        catch (CryptographicException)
        {
            return Ok("Certificate Request Processor: ASN1 bad tag value met. 0x8009310b (ASN: 267 CRYPT_E_ASN1_BADTAG)\n");
        }

        var id = NextRequestId();
        var head = $"RequestId: {id}\nRequestId: \"{id}\"\n";
        var mode = _settings.Templates.FirstOrDefault(t => string.Equals(t.Key, template, StringComparison.OrdinalIgnoreCase)).Value;
        if (mode == "Pending")
            return Ok(head + "Certificate request is pending: Taken Under Submission (0)\n\nADCS-REQUEST-ID:" + id + "\nADCS-STATUS:PENDING\n");
        if (mode != "Issue")
            return Ok(head + "Certificate not issued (Denied) Denied by Policy Module  0x80094800, The request was for a certificate template that is not supported by the Active Directory Certificate Services policy: " + template + ".\n\nADCS-REQUEST-ID:" + id + "\nADCS-STATUS:DENIED\n");

        var serial = BitConverter.GetBytes(id).Reverse().ToArray();
        // signed with the CA's RSA key through a generator, so a request with an RSA or an EC key is issued alike
        using var caKey = _ca.GetRSAPrivateKey()!;
        using var cert = req.Create(_ca.SubjectName, X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
        var chain = new X509Certificate2Collection { cert, _ca }.Export(X509ContentType.Pkcs7)!;
        return Ok(head + "Certificate retrieved(Issued) Issued\n\nADCS-REQUEST-ID:" + id
                  + "\nADCS-CERT:" + Convert.ToBase64String(cert.RawData) + "\nADCS-CHAIN:" + Convert.ToBase64String(chain) + "\n");
    }

    private int NextRequestId()
    {
        var path = Path.Combine(_state, "adcs-last-request-id");
        var id = (File.Exists(path) ? int.Parse(File.ReadAllText(path)) : 0) + 1;
        File.WriteAllText(path, id.ToString());
        return id;
    }
}
