using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ControlPlane.Core.Contracts;

/// <summary>Tokens de la prueba de conexión: minúsculas con guiones, estables para el control plane.</summary>
public static class ConnectionTestTokens
{
    /// <summary><c>no-connection-record=KeyNotFoundException</c>.</summary>
    public static string ConTipo(string code, Exception ex) => code + "=" + ex.GetType().Name;

    /// <summary><c>session-opened-cannot-execute-exit-1</c>.</summary>
    public static string ConCodigo(string code, int exitCode) => $"{code}-exit-{exitCode}";

    /// <summary>
    /// Un código estable para una conexión que falló: credenciales rechazadas, TLS, DNS, conexión
    /// rechazada, tiempo agotado o el estado HTTP; se mira también la excepción interna.
    /// </summary>
    public static string Clasificar(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case TargetOperationFailedException t:
                    return t.Published;
                case HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden }:
                    return "auth-rejected";
                case HttpRequestException { StatusCode: { } status }:
                    return "http-status-" + (int)status;
                case AuthenticationException:
                    return "tls-handshake-failed";
                case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }:
                    return "dns-not-resolved";
                case SocketException { SocketErrorCode: SocketError.ConnectionRefused }:
                    return "connection-refused";
                case SocketException { SocketErrorCode: SocketError.TimedOut }:
                case TimeoutException:
                case OperationCanceledException:
                    return "timeout";
                case SocketException s:
                    return "socket-error=" + s.SocketErrorCode;
            }
        }
        return ex is IOException ? "io-error=" + ex.GetType().Name : "unexpected=" + ex.GetType().Name;
    }
}

/// <summary>Tokens de la sonda TLS que verifica el certificado servido.</summary>
public static class TlsProbeTokens
{
    public static string HuellaDistintaCon(string servedThumbprint) => "served-thumbprint-mismatch=" + servedThumbprint;

    /// <summary>Una sonda que no pudo completarse: <c>tls-endpoint-timeout</c>, <c>tls-endpoint-connection-refused</c>…</summary>
    public static string Clasificar(Exception ex) => "tls-endpoint-" + ConnectionTestTokens.Clasificar(ex);
}

/// <summary>Nombres de archivo y citas de shell para un endpoint.</summary>
public static class EndpointNames
{
    /// <summary>
    /// Un slug por endpoint, usable como nombre de archivo: host en minúsculas, <c>*.</c> escrito
    /// <c>wildcard.</c>, todo lo que no sea letra, dígito, punto o guion como <c>_</c>, y el puerto.
    /// </summary>
    public static string SlugFor(string hostname, int port)
    {
        var host = hostname.Trim().TrimEnd('.').ToLowerInvariant();
        if (host.StartsWith("*.", StringComparison.Ordinal)) host = "wildcard." + host[2..];
        var slug = new string(host.Select(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-' ? c : '_').ToArray());
        return $"{slug.TrimStart('.')}-{port}";
    }

    /// <summary>Cita POSIX con comilla simple.</summary>
    public static string Quote(string value) => "'" + value.Replace("'", @"'\''", StringComparison.Ordinal) + "'";
}
