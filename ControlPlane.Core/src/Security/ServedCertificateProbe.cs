using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using ControlPlane.Core.Contracts;

namespace ControlPlane.Core.Security;

/// <summary>
/// La sonda común: el SHA-256 (hex) del certificado hoja que sirve un endpoint TLS, con SNI = host.
/// Se acepta cualquier certificado: la sonda lee lo que se sirve, no decide si es de confianza.
/// </summary>
public sealed class ServedCertificateProbe : IServedEndpointObserver
{
    /// <summary>Null si el endpoint no presenta certificado; un fallo de conexión o de handshake se lanza.</summary>
    public static async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => (await ProbeAsync(host, port, ct)).Thumbprint;

    public async Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct)
    {
        var (thumbprint, remote) = await ProbeAsync(host, port, ct);
        return new ServedCertificateObservation(remote, thumbprint, DateTimeOffset.UtcNow);
    }

    private static async Task<(string? Thumbprint, string? Remote)> ProbeAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        var remote = tcp.Client.RemoteEndPoint?.ToString();
        await using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = tls.RemoteCertificate;
        return (cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())), remote);
    }
}
