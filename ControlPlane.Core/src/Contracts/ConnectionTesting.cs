/*
 * Contracts an installer can implement besides installing: a connection test that returns success
 * with a detail token, and a listing of the TLS endpoints a target serves, both given a site name,
 * hostname and port.
 */
namespace ControlPlane.Core.Contracts;

public interface IConnectionTester
{
    Task<ConnectionTestResult> TestAsync(ConnectionTestTarget target, CancellationToken ct);
}

public sealed record ConnectionTestTarget(string SiteName, string Hostname, int Port);

public sealed record ConnectionTestResult(bool Success, string Detail, bool? ServerResolved = null, bool? EndpointResolved = null);

/// <summary>Los endpoints TLS que un destino sirve.</summary>
public interface ITargetEndpointEnumerator
{
    Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateEndpointsAsync(TargetEndpointQuery query, CancellationToken ct);
}

public sealed record TargetEndpointQuery(string SiteName, string Hostname, int Port);

public sealed record EnumeratedTargetEndpoint(string SiteName, string Hostname, int Port);
