// STAND-IN for IIS's configuration API (Microsoft.Web.Administration), which is not served here:
// only the members IisSiteManager calls. Sites and bindings live in a JSON file named by the
// setting IIS_STUB_CONFIG (default: iis-config.json beside the program), so that separate
// ServerManager instances see one configuration; CommitChanges writes it back.
using System.Collections;
using System.Net;
using System.Text.Json;

namespace Microsoft.Web.Administration;

/// <summary>
/// Keeps sites and bindings in a JSON file instead of the real API's applicationHost.config: each
/// ServerManager loads its own fresh copy when constructed, CommitChanges rewrites the whole file
/// from its current collections, and certificate hashes are stored as hex strings.
/// </summary>
public enum SslFlags { None = 0, Sni = 1, CentralCertStore = 2 }

public sealed class ServerManager : IDisposable
{
    private sealed record BindingData(string Protocol, string BindingInformation, string? CertificateHash, string? CertificateStoreName, SslFlags SslFlags);
    private sealed record SiteData(string Name, List<BindingData> Bindings);
    private sealed record ConfigData(List<SiteData> Sites);

    private static string ConfigPath => Environment.GetEnvironmentVariable("IIS_STUB_CONFIG")
        ?? Path.Combine(AppContext.BaseDirectory, "iis-config.json");

    public SiteCollection Sites { get; }

    public ServerManager()
    {
        var data = File.Exists(ConfigPath) ? JsonSerializer.Deserialize<ConfigData>(File.ReadAllText(ConfigPath))! : new ConfigData([]);
        Sites = new SiteCollection(data.Sites.Select(s => new Site(s.Name, s.Bindings.Select(b => new Binding(
            b.Protocol, b.BindingInformation, b.CertificateHash is null ? null : Convert.FromHexString(b.CertificateHash),
            b.CertificateStoreName, b.SslFlags)))).ToList());
    }

    public void CommitChanges()
        => File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new ConfigData(Sites.Select(s => new SiteData(s.Name, s.Bindings.Select(b =>
            new BindingData(b.Protocol, b.BindingInformation, b.CertificateHash is null ? null : Convert.ToHexString(b.CertificateHash),
                b.CertificateStoreName, b.SslFlags)).ToList())).ToList()), new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Does nothing here, unlike the real ServerManager, whose Dispose releases the configuration
    /// system it opened.
    /// </summary>
    public void Dispose() { }
}

public sealed class SiteCollection(List<Site> sites) : IEnumerable<Site>
{
    /// <summary>The site of that name, or null.</summary>
    public Site? this[string name] => sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<Site> GetEnumerator() => sites.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Site(string name, IEnumerable<Binding> bindings)
{
    public string Name { get; } = name;
    public BindingCollection Bindings { get; } = new([.. bindings]);
}

public sealed class BindingCollection(List<Binding> bindings) : IEnumerable<Binding>
{
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
    {
        var binding = new Binding("https", bindingInformation, certificateHash, certificateStoreName, sslFlags);
        bindings.Add(binding);
        return binding;
    }

    public void Remove(Binding binding) => bindings.Remove(binding);

    public IEnumerator<Binding> GetEnumerator() => bindings.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A binding; its information is "ip:port:host", with "*" for any address.</summary>
public sealed class Binding(string protocol, string bindingInformation, byte[]? certificateHash, string? certificateStoreName, SslFlags sslFlags)
{
    public string Protocol { get; } = protocol;
    public string BindingInformation { get; } = bindingInformation;
    public byte[]? CertificateHash { get; } = certificateHash;
    public string? CertificateStoreName { get; } = certificateStoreName;
    public SslFlags SslFlags { get; } = sslFlags;

    public string Host => BindingInformation[(BindingInformation.LastIndexOf(':') + 1)..];

    public IPEndPoint? EndPoint
    {
        get
        {
            var rest = BindingInformation[..BindingInformation.LastIndexOf(':')];
            var at = rest.LastIndexOf(':');
            if (at < 0 || !int.TryParse(rest[(at + 1)..], out var port)) return null;
            var ip = rest[..at].Trim('[', ']');
            return new IPEndPoint(ip is "*" or "" ? IPAddress.Any : IPAddress.Parse(ip), port);
        }
    }
}
