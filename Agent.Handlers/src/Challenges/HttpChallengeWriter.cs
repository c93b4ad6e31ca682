/*
 * Publishes an ACME HTTP-01 challenge response as a file under the webroot and deletes it later;
 * Publish and Remove both build the path with PathOf, so a token resolves to the same file in each
 * call.
 */
namespace Agent.Challenges;

public interface IHttpChallengeWriter
{
    void Publish(string webroot, string token, string keyAuthorization);
    void Remove(string webroot, string token);
}

/// <summary>Escribe y borra <c>{webroot}/.well-known/acme-challenge/{token}</c>.</summary>
public sealed class HttpChallengeWriter : IHttpChallengeWriter
{
    /// <summary>No vacío y sólo del alfabeto base64url, así no puede salir del webroot.</summary>
    public static bool IsSafeToken(string? token)
        => !string.IsNullOrEmpty(token) && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// With webroot /var/www and token abc the file is /var/www/.well-known/acme-challenge/abc.
    /// </summary>
    private static string PathOf(string webroot, string token) => Path.Combine(webroot, ".well-known", "acme-challenge", token);

    public void Publish(string webroot, string token, string keyAuthorization)
    {
        var path = PathOf(webroot, token);
        // Creates any missing parent directories and does nothing when they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, keyAuthorization);
    }

    public void Remove(string webroot, string token) => File.Delete(PathOf(webroot, token));
}
