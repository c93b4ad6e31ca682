using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Cliente real de la API de Kubernetes: pobla/actualiza el Secret <c>kubernetes.io/tls</c> que usa el
/// Ingress (Traefik/nginx). JSON crudo; no SDK K8s.
///
/// El respaldo registra explícitamente si el Secret existía o no, y el rollback BORRA el Secret si no
/// existía, en lugar de restaurar un Secret vacío.
/// </summary>
public sealed class KubernetesClient : IKubernetesClient
{
    private readonly string _backupDir;
    private readonly Func<KubernetesConnection, HttpMessageHandler>? _handlerFactory;

    public KubernetesClient(string? backupDirectory = null,
                            Func<KubernetesConnection, HttpMessageHandler>? handlerFactory = null)
    {
        // The default location is per OS user, so backups taken under one account are not visible
        // to another.
        _backupDir = backupDirectory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "clm-agent", "k8s-secret-backups");
        _handlerFactory = handlerFactory;
    }

    // --- URLs / HTTP -------------------------------------------------------

    private static string CollectionUrl(KubernetesConnection conn) =>
        $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces/{Uri.EscapeDataString(conn.Namespace)}/secrets";

    /// <summary>
    /// The name is escaped so a Secret name cannot add path segments to the URL.
    /// </summary>
    private static string ItemUrl(KubernetesConnection conn) =>
        $"{CollectionUrl(conn)}/{Uri.EscapeDataString(conn.SecretName)}";

    private HttpClient CreateHttpClient(KubernetesConnection conn)
    {
        // A handler from the factory replaces the default handler entirely, including the CA-based
        // validation built below.
        var handler = _handlerFactory?.Invoke(conn);
        if (handler is null)
        {
            handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = BuildTlsValidation(conn)
            };
        }
        // The bearer token is a default header, so every request from this client carries it.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(100),
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", conn.Token) }
        };
    }

    /// <summary>
    /// Valida el certificado del API server por cadena contra la CA declarada, y no contra el almacén
    /// de confianza del sistema: el API server emite sus certificados sobre una CA privada. Sin este
    /// callback, .NET validaría contra el almacén del SO y un cluster con CA privada no conectaría.
    ///
    /// Si el usuario no declaró su CA, se rechaza: el bearer token y la llave privada del certificado
    /// viajan por esta conexión y no hay forma de distinguirlo de un API server falso.
    /// </summary>
    private static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>
        BuildTlsValidation(KubernetesConnection conn)
    {
        // This throws while the client is being built, so every operation, the connection test
        // included, fails before any request is sent.
        if (string.IsNullOrWhiteSpace(conn.CaCertPem))
        {
            throw new InvalidOperationException(
                $"El destino Kubernetes '{conn.ApiServerUrl}' no tiene declarado el certificado raíz de su " +
                "API server. Sin él no se puede distinguir el cluster de alguien puesto en el medio, y por " +
            "esta conexión suben el bearer token y la llave privada del certificado. Cargá el campo «Certificado raíz del API server»: sale del mismo Secret que el token, en `ca.crt`.");
        }

        // The PEM is parsed once per client rather than once per handshake. CreateFromPem loads
        // the first certificate it finds, and that certificate is the trust anchor.
        var ca = X509Certificate2.CreateFromPem(conn.CaCertPem);
        return (_, serverCert, _, errors) =>
        {
            if (serverCert is null) return false;

            // Hostname verification sigue activa: que la CA firmó el certificado no prueba que el
            // cluster al que se le habla sea el nombrado en la URL.
            if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return false;

            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            // Revocation is not consulted, so trust rests only on the declared root and the
            // hostname.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // La cadena se construye sobre una copia del certificado recibido.
            using var copia = new X509Certificate2(serverCert.RawData);
            // The OS chain result in errors is ignored. Only this chain to the declared root, plus
            // the hostname check above, decides.
            return chain.Build(copia);
        };
    }

    private static async Task<JsonNode?> GetSecretNodeAsync(HttpClient http, KubernetesConnection conn, CancellationToken ct)
    {
        var resp = await http.GetAsync(ItemUrl(conn), ct);
        // Only a 404 means the Secret is absent. Any other failure status throws, so an auth or
        // permission error is never mistaken for a missing Secret.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private static string? DecodeData(JsonNode? secret, string key)
    {
        var raw = (string?)secret?["data"]?[key];
        // A missing key and an empty value both give null. A value that is not valid base64 throws
        // FormatException.
        return string.IsNullOrEmpty(raw) ? null : Encoding.UTF8.GetString(Convert.FromBase64String(raw));
    }

    private static string BuildSecretJson(KubernetesConnection conn, string certChainPem, string privateKeyPem, string? resourceVersion, JsonNode? existing = null)
    {
        // `resourceVersion` en el cuerpo del PUT activa el control de concurrencia optimista de
        // Kubernetes (`Conflict` si el Secret cambió entre la lectura y la escritura).
        var metadata = new JsonObject { ["name"] = conn.SecretName, ["namespace"] = conn.Namespace };
        // A create sends no resourceVersion. If another writer creates the Secret first, the POST
        // is rejected and EnsureSuccessStatusCode throws.
        if (resourceVersion is not null) metadata["resourceVersion"] = resourceVersion;
        // El PUT sustituye el Secret entero: las etiquetas, las anotaciones y las demás claves del
        // existente viajan en el cuerpo para no borrarlas.
        foreach (var campo in new[] { "labels", "annotations" })
            if (existing?["metadata"]?[campo] is JsonNode valor) metadata[campo] = valor.DeepClone();
        var data = existing?["data"]?.DeepClone() as JsonObject ?? new JsonObject();
        data["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(certChainPem));
        data["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKeyPem));
        var root = new JsonObject
        {
            ["apiVersion"] = "v1",
            ["kind"] = "Secret",
            ["metadata"] = metadata,
            ["type"] = "kubernetes.io/tls",
            ["data"] = data
        };
        return root.ToJsonString();
    }

    // --- IKubernetesClient -------------------------------------------------

    public async Task<string?> GetSecretCertificatePemAsync(KubernetesConnection conn, CancellationToken ct)
    {
        // Each public operation builds and disposes its own client and handler.
        using var http = CreateHttpClient(conn);
        return DecodeData(await GetSecretNodeAsync(http, conn, ct), "tls.crt");
    }

    /// <summary>
    /// Crea el Secret o sustituye sus datos. Sobre existente usa PUT con <c>resourceVersion</c>, de
    /// modo que una modificación concurrente haga fallar la escritura.
    /// </summary>
    public async Task UpsertTlsSecretAsync(KubernetesConnection conn, string certChainPem, string privateKeyPem, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var existing = await GetSecretNodeAsync(http, conn, ct);

        if (existing is null)
        {
            var body = BuildSecretJson(conn, certChainPem, privateKeyPem, null);
            using var create = new StringContent(body, Encoding.UTF8, "application/json");
            var created = await http.PostAsync(CollectionUrl(conn), create, ct);
            created.EnsureSuccessStatusCode();
            return;
        }

        // If the Secret has no resourceVersion, none is sent, and the PUT replaces the Secret
        // without a concurrency check.
        var resourceVersion = (string?)existing["metadata"]?["resourceVersion"];
        var replaceBody = BuildSecretJson(conn, certChainPem, privateKeyPem, resourceVersion, existing);
        using var replace = new StringContent(replaceBody, Encoding.UTF8, "application/json");
        var put = await http.PutAsync(ItemUrl(conn), replace, ct);
        put.EnsureSuccessStatusCode();
    }

    /// <summary>Guarda los datos del Secret y, más importante, si <b>existía</b> del todo.</summary>
    public async Task BackupSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        // Un respaldo previo se destruye ANTES de tomar el nuevo: un despliegue anterior cuya
        // compensación no pudo hacer su trabajo habría dejado su estado antiguo aquí, y leerlo en un
        // rollback posterior restauraría ESE despliegue anterior.
        DestroySidecar(SidecarPath(conn));
        using var http = CreateHttpClient(conn);
        var existing = await GetSecretNodeAsync(http, conn, ct);
        var node = existing is null
            ? new JsonObject { ["existed"] = false }
            : new JsonObject
            {
                ["existed"] = true,
                ["tls.crt"] = (string?)existing["data"]?["tls.crt"],
                ["tls.key"] = (string?)existing["data"]?["tls.key"]
            };
        // The sidecar stores tls.crt and tls.key as the base64 strings taken from the API, not as
        // decoded PEM.
        WriteRestricted(SidecarPath(conn), node.ToJsonString());
    }

    /// <summary>Restaura exactamente lo respaldado — si el Secret no existía, lo <b>borra</b>.</summary>
    public async Task RestoreSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        var sidecar = SidecarPath(conn);
        if (!File.Exists(sidecar))
        {
            throw new InvalidOperationException(
                $"Rollback de Kubernetes IMPOSIBLE: no hay respaldo local del Secret '{conn.Namespace}/{conn.SecretName}' " +
                $"del cluster '{conn.ApiServerUrl}' (se esperaba en '{sidecar}'). No se mandó ninguna petición: el Secret " +
                "sigue con el certificado NUEVO que este despliegue instaló y no se deshizo nada. Hay que restaurar el " +
                "contenido anterior a mano.");
        }
        // The backup is parsed before any request is sent. A malformed file throws here and leaves
        // the cluster untouched.
        var node = JsonNode.Parse(await File.ReadAllTextAsync(sidecar, ct));

        // A null document or a missing "existed" flag counts as "did not exist", so the rollback
        // deletes the Secret. The sidecar is destroyed only after the delete succeeds, which
        // leaves the backup in place for a retry if the delete throws.
        if (!(node?["existed"]?.GetValue<bool>() ?? false))
        {
            await DeleteSecretAsync(conn, ct);
            DestroySidecar(sidecar);
            return;
        }

        // `existed: true` no garantiza que las claves respaldadas estén presentes: un Secret previo
        // puede no tener alguna de ellas.
        var crtB64 = (string?)node?["tls.crt"];
        var keyB64 = (string?)node?["tls.key"];
        if (crtB64 is null || keyB64 is null)
        {
            var ausentes = crtB64 is null
                ? keyB64 is null ? "ni 'tls.crt' ni 'tls.key'" : "'tls.crt'"
                : "'tls.key'";
            throw new InvalidOperationException(
                $"Rollback de Kubernetes IMPOSIBLE: el respaldo del Secret '{conn.Namespace}/{conn.SecretName}' del " +
                $"cluster '{conn.ApiServerUrl}' dice que el Secret existía, pero no guardó {ausentes} — un Secret previo " +
                "sin clave privada (armado a mano, o que sólo publica la parte pública) produce exactamente este respaldo, " +
                "y un archivo truncado también. No se mandó ninguna petición: el Secret sigue con el certificado NUEVO que " +
                "este despliegue instaló y no se deshizo nada. Hay que restaurar el contenido anterior a mano.");
        }

        // The values are still base64, exactly as the API returned them. They are decoded here and
        // then re-encoded by BuildSecretJson, so the stored bytes come out unchanged.
        var cert = Encoding.UTF8.GetString(Convert.FromBase64String(crtB64));
        var key = Encoding.UTF8.GetString(Convert.FromBase64String(keyB64));
        // The upsert reads the Secret again and sends a PUT with its current resourceVersion, so
        // this overwrites whatever the deploy installed. If the Secret has vanished in the
        // meantime, the upsert re-creates it with a POST.
        await UpsertTlsSecretAsync(conn, cert, key, ct);
        // The backup is destroyed only after the upsert succeeds. If the write fails, for example
        // with a Conflict, the sidecar stays and the rollback can be run again.
        DestroySidecar(sidecar);
    }

    private async Task DeleteSecretAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        var resp = await http.DeleteAsync(ItemUrl(conn), ct);
        // A 404 counts as success, so deleting a Secret that is already gone does not fail the
        // rollback.
        if (resp.StatusCode == HttpStatusCode.NotFound) return;
        resp.EnsureSuccessStatusCode();
    }

    public async Task TestConnectionAsync(KubernetesConnection conn, CancellationToken ct)
    {
        using var http = CreateHttpClient(conn);
        // Namespace mínimo para validar auth/alcance sin tocar el Secret.
        var response = await http.GetAsync(
            $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces/{Uri.EscapeDataString(conn.Namespace)}", ct);
        response.EnsureSuccessStatusCode();
    }

    private string SidecarPath(KubernetesConnection conn)
    {
        var key = $"{conn.ApiServerUrl}|{conn.Namespace}|{conn.SecretName}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_backupDir, hash + ".json");
    }

    /// <summary>
    /// Escribe un archivo que guarda claves privadas. Primero se CREA vacío con acceso exclusivo,
    /// después se le restringen los permisos, y RECIÉN entonces se escribe el contenido. Así el
    /// contenido nunca queda en un archivo con permisos heredados demasiado amplios.
    /// </summary>
    private void WriteRestricted(string path, string content)
    {
        Directory.CreateDirectory(_backupDir);
        // FileMode.Create truncates any existing file to zero bytes before its permissions are
        // changed.
        using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { }
        if (OperatingSystem.IsWindows())
        {
            // El archivo ya existe vacío: se asegura sobre él (privacidad) y sólo entonces se llena
            // (contenido).
            VaultFileSecurity.Restrict(new FileInfo(path));
        }
        else
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(path, content);
    }

    private static void DestroySidecar(string path)
    {
        // IO and access errors are swallowed, so a leftover or locked file never aborts a backup
        // or an otherwise successful rollback.
        try
        {
            if (!File.Exists(path)) return;
            // Se SOBREESCRIBE antes del `Delete`: el respaldo trae la llave privada del certificado.
            // No es un borrado criptográfico, sólo de mejor esfuerzo.
            var original = new FileInfo(path).Length;
            if (original > 0)
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.None);
                // The buffer is capped at 64 KiB. A 100,000-byte file gets 65,536 bytes and then
                // 34,464 bytes. After the last write, remaining drops to zero or below and the
                // loop ends. The int cast cannot overflow because the count is never larger than
                // the buffer.
                byte[] buffer = new byte[Math.Min(original, 64L * 1024)];
                long remaining = original;
                while (remaining > 0)
                {
                    stream.Write(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    remaining -= buffer.Length;
                }
                // Forcing the zeros to storage before deletion keeps them from sitting only in the
                // OS cache.
                stream.Flush(flushToDisk: true);
            }
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static readonly ConcurrentDictionary<string, byte> Warned = new();
    public static Action<string> WarnSink { get; set; } = message => Console.Error.WriteLine(message);
}

/// <param name="CaCertPem">
/// Certificado raíz del API server, en PEM. Es OBLIGATORIO para validar TLS: el API server emite sus
/// certificados sobre su CA PRIVADA, y el cliente no puede construir esa cadena por su cuenta. El
/// mismo Secret del que sale el bearer token trae el campo <c>ca.crt</c>.
/// </param>
public sealed record KubernetesConnection(
    string ApiServerUrl,
    string Namespace,
    string SecretName,
    string Token,
    string? CaCertPem = null);

/// <summary>
/// Instalador «Kubernetes» (API REST nativa): publica el certificado en un Secret TLS del cluster y
/// lee el registro de conexión del vault.
/// </summary>
public sealed class KubernetesTargetInstaller : ITargetInstaller, IConnectionTester
{
    public string TargetType => "Kubernetes";

    private IKubernetesClient _client;
    private IPluginVault _vault;
    public KubernetesTargetInstaller(IKubernetesClient client, IPluginVault vault)
    {
        _client = client;
        _vault = vault;
    }

    /// <summary>
    /// A stored JSON "null" throws here, and malformed JSON throws from the deserializer.
    /// </summary>
    private async Task<KubernetesConnection> ConnAsync(string siteName, CancellationToken ct)
        => JsonSerializer.Deserialize<KubernetesConnection>(
               await _vault.Lease.ReadAsync("kubernetes-conn:" + siteName, ct), JsonOpts)
           ?? throw new InvalidOperationException("Conexión Kubernetes inválida en el vault.");

    // Sin este `PropertyNameCaseInsensitive` la deserialización distingue mayúsculas: un registro de
    // conexión escrito con claves en minúscula dejaría `ApiServerUrl` en null. Las claves en
    // PascalCase siguen funcionando, así que esto es aditivo.
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// SHA-256, en hexadecimal, del certificado <b>hoja</b> (el primero de la cadena PEM del Secret).
    /// </summary>
    private static string? Sha256Of(string? certChainPem)
    {
        if (string.IsNullOrEmpty(certChainPem)) return null;
        // CreateFromPem takes the first certificate, which is the leaf when InstallAsync wrote the
        // chain.
        using var cert = X509Certificate2.CreateFromPem(certChainPem);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // El thumbprint previo es el del Secret, no el del host.
        var priorPem = await _client.GetSecretCertificatePemAsync(conn, ct);
        // Null when the Secret is absent or has no tls.crt.
        var priorThumb = Sha256Of(priorPem);
        await _client.BackupSecretAsync(conn, ct);
        return new InstallBackup($"kubernetes:{conn.Namespace}/{conn.SecretName}", priorThumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var key = await _vault.Lease.ReadAsync(material.PrivateKeyLocationRef, ct);
        // The leaf goes first and the chain after it, joined by a newline so the PEM blocks stay
        // separate. Sha256Of relies on the leaf being first.
        var chain = string.IsNullOrEmpty(material.ChainPem) ? material.CertificatePem : material.CertificatePem + "\n" + material.ChainPem;
        await _client.UpsertTlsSecretAsync(conn, chain, key, ct);
    }

    /// <summary>
    /// No reload step is performed: writing the Secret is the whole install.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var servedPem = await _client.GetSecretCertificatePemAsync(conn, ct);
        var servedThumb = Sha256Of(servedPem);
        // A null thumbprint never matches. The comparison ignores case because ToHexString returns
        // uppercase.
        var matches = servedThumb is not null && string.Equals(servedThumb, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(matches, servedThumb,
            matches ? null : $"served={servedThumb} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        await _client.RestoreSecretAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(
        ConnectionTestTarget target, CancellationToken ct)
    {
        KubernetesConnection conn;
        // Any failure to read or parse the record maps to "no-connection-record", while
        // cancellation still propagates.
        try { conn = await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Código estable aparte del de auth: el técnico repara la configuración, no el token.
            return new ConnectionTestResult(false, "no-connection-record");
        }
        try
        {
            await _client.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(true, "connection-ok");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clasificación compartida de Core (`ConnectionTestTokens.Clasificar`).
            return new ConnectionTestResult(false,
                ConnectionTestTokens.Clasificar(ex));
        }
    }
}
