namespace ControlPlane.Core.Abstractions;

/// <summary>Coincidencia de server_name al estilo nginx.</summary>
public static class EndpointServerName
{
    /// <summary>Sin espacios alrededor, sin el punto final de la raíz y en minúsculas.</summary>
    public static string Normalize(string? hostname) => (hostname ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Exacto sin distinguir mayúsculas; <c>*.example.com</c> atiende cualquier subdominio de
    /// example.com y <c>.example.com</c>, además, example.com mismo.
    /// </summary>
    public static bool Matches(string serverName, string normalizedHostname)
    {
        var name = Normalize(serverName);
        if (name.Length == 0 || normalizedHostname.Length == 0) return false;
        if (name.StartsWith("*.", StringComparison.Ordinal))
            return normalizedHostname.EndsWith(name[1..], StringComparison.Ordinal);
        if (name.StartsWith('.'))
            return normalizedHostname == name[1..] || normalizedHostname.EndsWith(name, StringComparison.Ordinal);
        return name == normalizedHostname;
    }
}
