namespace ControlPlane.Core.Contracts;

/// <summary>Observa el certificado que sirve un endpoint TLS y la dirección que contestó.</summary>
public interface IServedEndpointObserver
{
    Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct);
}

public sealed record ServedCertificateObservation(string? ObservedRemoteAddress, string? Sha256Thumbprint, DateTimeOffset ObservedAt);
