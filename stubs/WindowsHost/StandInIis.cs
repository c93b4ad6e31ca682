// STAND-IN for IIS on the stand-in Windows host (see StandInWindowsHost.cs): the sites of its
// settings, their https bindings and a LocalMachine\My store, kept in iis.json in its state
// directory. It answers the WebAdministration scripts the agent sends as Windows would, and while
// its process lives serves each bound certificate over TLS on 127.0.0.1 at the binding's port,
// chosen by the SNI host name.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using ControlPlane.Core.Contracts;

namespace Stubs.WindowsHost;

public sealed partial class StandInWindowsHost
{
    /// <summary>
    /// Picks the reply to each script by the first marker text found in it rather than by running
    /// it. Bindings and the imported PFX store live in one state object that is saved to iis.json
    /// after each change. RunIis and Served take the same lock on that state, and the TLS listeners
    /// call Served during each handshake. A listener keeps running after its bindings are removed;
    /// it then finds no certificate to serve.
    /// </summary>
    private sealed record IisBinding(string Site, string Host, int Port, string Thumbprint);
    /// <summary>Store: store thumbprint (SHA-1) to the PFX imported, in base64.</summary>
    private sealed record IisState(List<IisBinding> Bindings, Dictionary<string, string> Store);

    private IisState _iis = new([], []);
    private readonly Dictionary<int, TcpListener> _listeners = [];
    private string IisPath => Path.Combine(_state, "iis.json");

    private void StartIis()
    {
        if (File.Exists(IisPath)) _iis = JsonSerializer.Deserialize<IisState>(File.ReadAllText(IisPath))!;
        foreach (var port in _iis.Bindings.Select(b => b.Port).Distinct()) Listen(port);
    }

    private RemoteExecutionResult RunIis(string script)
    {
        lock (_iis)
        {
            if (script.Contains("Import-PfxCertificate", StringComparison.Ordinal)) return ImportPfx(script);
            if (script.Contains("AddSslCertificate", StringComparison.Ordinal)) return Bind(script);
            if (script.Contains("Remove-WebBinding", StringComparison.Ordinal)) return Unbind(script);
            if (script.Contains(@"Cert:\LocalMachine\My\", StringComparison.Ordinal)) return Sha256(script);
            if (script.Contains("exit 66", StringComparison.Ordinal)) return BoundThumbprint(script);
            if (script.Contains("exit 65", StringComparison.Ordinal)) return new(HasSite(Arg(script, "$site = ")) ? 0 : 65, "", "");
            if (script.Contains("bindingInformation", StringComparison.Ordinal))
                return Ok(string.Concat(_iis.Bindings.Where(b => HasSite(b.Site)).Select(b => $"{b.Site}\t*:{b.Port}:{b.Host}\n")));
            return new(1, "", "The term is not recognized as the name of a cmdlet, function, script file, or operable program.");
        }
    }

    private bool HasSite(string site) => _settings.Sites.Contains(site, StringComparer.OrdinalIgnoreCase);

    private static RemoteExecutionResult Fail(string error) => new(1, "", error);

    private (string Site, string Host, int Port) Target(string script)
        => (Arg(script, "$site = "), Arg(script, "$hostName = "), int.Parse(Regex.Match(script, @"\$port = (\d+)").Groups[1].Value));

    private IisBinding? Find(string site, string host, int port) => _iis.Bindings.FirstOrDefault(b =>
        string.Equals(b.Site, site, StringComparison.OrdinalIgnoreCase) && b.Port == port && string.Equals(b.Host, host, StringComparison.OrdinalIgnoreCase));

    private RemoteExecutionResult BoundThumbprint(string script)
    {
        var (site, host, port) = Target(script);
        if (!HasSite(site)) return new(65, "", "");
        return Find(site, host, port) is { } b ? Ok(b.Thumbprint + "\n") : new(66, "", "");
    }

    private RemoteExecutionResult Sha256(string script)
    {
        using var cert = StoreCertificate(Arg(script, "$thumb = "));
        return cert is null
            ? Fail("Get-Item : Cannot find path because it does not exist.")
            : Ok(Convert.ToHexString(SHA256.HashData(cert.RawData)) + "\n");
    }

    private RemoteExecutionResult ImportPfx(string script)
    {
        var pfx = Arg(script, "$pfx = ");
        try
        {
            using var cert = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfx), Arg(script, "$pass = "));
            _iis.Store[cert.Thumbprint] = pfx;
            Save();
            return Ok(cert.Thumbprint + "\n");
        }
        catch (CryptographicException) { return Fail("Import-PfxCertificate : The PFX file could not be read or the password is not correct."); }
    }

    private RemoteExecutionResult Bind(string script)
    {
        var (site, host, port) = Target(script);
        var thumb = Arg(script, "$thumb = ");
        if (!HasSite(site)) return Fail($"New-WebBinding : Cannot find site '{site}'.");
        if (!_iis.Store.ContainsKey(thumb)) return Fail("A specified logon session does not exist. It may already have been terminated. (0x80070520)");
        if (Find(site, host, port) is { } old) _iis.Bindings.Remove(old);
        _iis.Bindings.Add(new IisBinding(site, host, port, thumb));
        Save();
        Listen(port);
        return Ok("");
    }

    private RemoteExecutionResult Unbind(string script)
    {
        var (site, host, port) = Target(script);
        if (Find(site, host, port) is { } old) _iis.Bindings.Remove(old);
        Save();
        return Ok("");
    }

    private void Save() => File.WriteAllText(IisPath, JsonSerializer.Serialize(_iis));

    private X509Certificate2? StoreCertificate(string thumb)
        => _iis.Store.TryGetValue(thumb, out var pfx) ? X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pfx), "") : null;

    /// <summary>Serves the certificate bound to the SNI host at this port (or the port's binding without host).</summary>
    private void Listen(int port)
    {
        if (_listeners.ContainsKey(port)) return;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(); }
        catch (SocketException) { return; }
        _listeners[port] = listener;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    await using (var tls = new SslStream(client.GetStream()))
                    {
                        var options = new SslServerAuthenticationOptions { ServerCertificateSelectionCallback = (_, sni) => Served(port, sni) };
                        try { await tls.AuthenticateAsServerAsync(options); }
                        catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or NotSupportedException or ArgumentNullException) { }
                    }
                });
            }
        });
    }

    private X509Certificate2? Served(int port, string? sni)
    {
        lock (_iis)
        {
            var binding = _iis.Bindings.FirstOrDefault(b => b.Port == port && string.Equals(b.Host, sni, StringComparison.OrdinalIgnoreCase))
                          ?? _iis.Bindings.FirstOrDefault(b => b.Port == port && b.Host.Length == 0);
            return binding is null || !HasSite(binding.Site) ? null : StoreCertificate(binding.Thumbprint);
        }
    }
}
