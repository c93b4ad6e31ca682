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

/// <summary>Los valores que entran en un script PowerShell remoto.</summary>
public static class RemoteScript
{
    /// <summary>
    /// Cadena entre comillas simples con cada comilla duplicada (también las tipográficas, que
    /// PowerShell toma por simples), así ningún valor puede cerrarla; un carácter de control no se
    /// puede citar: ArgumentException.
    /// </summary>
    public static string Quote(string value)
    {
        if (value.Any(char.IsControl))
            throw new ArgumentException("El valor lleva un carácter de control que no se puede citar en PowerShell.", nameof(value));
        var sb = new System.Text.StringBuilder("'");
        foreach (var c in value) sb.Append(c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B' ? new string(c, 2) : c.ToString());
        return sb.Append('\'').ToString();
    }
}
