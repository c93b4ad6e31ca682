namespace ControlPlane.Core.Contracts;

/// <summary>Una sesión remota que ejecuta scripts.</summary>
public interface IRemoteExecutor : IAsyncDisposable
{
    Task<RemoteExecutionResult> RunAsync(string script, CancellationToken ct);
}

public sealed record RemoteExecutionResult(int ExitCode, string StandardOutput, string StandardError);

/// <summary>El servidor WS-Man presentó un certificado que no es el fijado en su endpoint.</summary>
public sealed class WsManCertificateMismatchException(string message) : Exception(message);

/// <summary>
/// Un endpoint WinRM: host, puerto, HTTP o HTTPS, credenciales y, opcionalmente, la huella del
/// certificado del servidor que se fija.
/// </summary>
public sealed record WsManEndpoint(
    string Host, int Port, bool UseHttps, string? Username, string? Password, string? PinnedServerThumbprint = null);
