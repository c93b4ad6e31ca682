using ControlPlane.Core.Domain;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Opens a WinRM (WS-Man over HTTP/HTTPS SOAP) session to an endpoint.
/// </summary>
public interface IWsManExecutorFactory
{
    /// <summary>
    /// Returns a connected executor; the endpoint decides whether the SOAP session runs over HTTP
    /// or HTTPS.
    /// </summary>
    Task<IRemoteExecutor> ConnectAsync(WsManEndpoint endpoint, CancellationToken ct);
}
