namespace Agent.Installers.Iis;

using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;
using Microsoft.Web.Administration;

/// <summary>
/// Gestión real de IIS a través de Microsoft.Web.Administration y del almacén
/// LocalMachine/My.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class IisSiteManager : IIisBindingEnumerator, IIisSiteManager
{
    /// <summary>
    /// Enumera los enlaces HTTPS del servidor: solo protocolo <c>https</c> con
    /// endpoint.
    /// </summary>
    public IReadOnlyList<IisHttpsBinding> EnumerateHttpsBindings()
    {
        using var manager = new ServerManager();
        return manager.Sites
            .SelectMany(static site => site.Bindings, static (Site site, Binding binding) => (site, binding))
            .Where(static b =>
                b.binding.Protocol == "https"
                && b.binding.EndPoint is not null)
            .Select(static b => new IisHttpsBinding(
                b.site.Name,
                b.binding.Host ?? string.Empty,
                b.binding.EndPoint!.Port))
            .ToList();
    }

    /// <summary>
    /// El sitio existe en IIS.
    /// </summary>
    public bool SiteExists(string siteName)
    {
        using var manager = new ServerManager();
        return manager.Sites[siteName] is not null;
    }

    /// <summary>
    /// Huella del certificado enlazado al host:puerto en el sitio: base para la
    /// verificación y la restauración del rollback.
    /// </summary>
    public string? GetBoundThumbprint(string siteName, string hostname, int port)
    {
        using var manager = new ServerManager();
        var site = manager.Sites[siteName];
        var binding = site?.Bindings.FirstOrDefault(x =>
            string.Equals(x.Protocol, "https", StringComparison.OrdinalIgnoreCase)
            && x.EndPoint?.Port == port && string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        var hash = binding?.CertificateHash;
        return hash is null ? null : Convert.ToHexString(hash);
    }

    /// <summary>
    /// Importa el PFX en LocalMachine/My con la clave persistida en la máquina y
    /// devuelve su huella.
    /// </summary>
    public string ImportPfx(byte[] pfxBytes, string password)
    {
        using var pfx = new X509Certificate2(
            pfxBytes, password,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(pfx);
        return pfx.Thumbprint;
    }

    /// <summary>
    /// SHA-256 del certificado de LocalMachine/My con esa huella; una huella
    /// desconocida falla de forma explícita.
    /// </summary>
    public string GetCertificateSha256(string storeThumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var found = store.Certificates.Find(X509FindType.FindByThumbprint, storeThumbprint, false);
        if (found.Count == 0)
        {
            throw new InvalidOperationException("IIS binding certificate was not found in LocalMachine/My.");
        }

        using var cert = found[0];
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    /// <summary>
    /// Sustituye el enlace HTTPS del mismo host y puerto por uno con el
    /// certificado indicado del almacén My y confirma los cambios.
    /// </summary>
    public void Bind(string siteName, string hostname, int port, string thumbprint)
    {
        using var manager = new ServerManager();
        var site = manager.Sites[siteName] ?? throw new InvalidOperationException($"IIS site '{siteName}' not found.");
        var existing = site.Bindings.FirstOrDefault(
            x => string.Equals(x.Protocol, "https", StringComparison.OrdinalIgnoreCase)
                 && x.EndPoint?.Port == port
                 && string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            site.Bindings.Remove(existing);
        }

        var hash = Convert.FromHexString(thumbprint);
        // Con nombre de host, SNI: un enlace sin SNI cambiaría el certificado de todo el IP:puerto.
        site.Bindings.Add($"*:{port}:{hostname}", hash, "My", string.IsNullOrEmpty(hostname) ? SslFlags.None : SslFlags.Sni);
        manager.CommitChanges();
    }

    /// <summary>
    /// Retira el enlace HTTPS host:puerto si existe en el sitio; si falta no
    /// toca IIS.
    /// </summary>
    public void Unbind(string siteName, string hostname, int port)
    {
        using var manager = new ServerManager();
        var site = manager.Sites[siteName] ?? throw new InvalidOperationException($"IIS site '{siteName}' not found.");
        var existing = site.Bindings.FirstOrDefault(
            x => string.Equals(x.Protocol, "https", StringComparison.OrdinalIgnoreCase)
                 && x.EndPoint?.Port == port
                 && string.Equals(x.Host, hostname, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            return;
        }

        site.Bindings.Remove(existing);
        manager.CommitChanges();
    }

    /// <summary>
    /// Huella que sirve el endpoint TLS, obtenida con la sonda común bajo un
    /// límite de 10 s.
    /// </summary>
    public string? GetServedThumbprint(string hostname, int port)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return ServedCertificateProbe.GetServedThumbprintAsync(hostname, port, cts.Token)
            .GetAwaiter().GetResult();
    }
}
