// STAND-IN, not a Kubernetes API server: none can be had here. A small HTTPS server on loopback
// that keeps Secrets in memory and answers exactly the calls KubernetesClient makes: GET a
// namespace; GET, PUT and DELETE /api/v1/namespaces/{ns}/secrets/{name}; POST
// /api/v1/namespaces/{ns}/secrets. It checks the bearer token (401), keeps a resourceVersion per
// Secret and refuses a stale PUT (409), refuses a POST of an existing Secret (409) and answers 404
// for what is not there. At start it makes its own CA and a localhost server certificate, and
// writes the CA's PEM where it is told, for a connection record's CaCertPem.
//
//   dotnet run --project stubs/KubeApiServer -- <port> <token> <namespace,namespace...> <ca-out.pem>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Stubs.KubeApiServer;

public static class StandInApiServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("usage: <port> <token> <namespace,namespace...> <ca-out.pem>");
            Environment.Exit(2);
        }
        var app = Build(int.Parse(args[0]), args[1], args[2].Split(','), args[3]);
        Console.WriteLine($"stand-in API server on https://localhost:{args[0]}, CA in {args[3]}");
        await app.RunAsync();
    }

    public static WebApplication Build(int port, string token, IReadOnlyCollection<string> namespaces, string caOutPath)
    {
        var serverCert = MakeCertificates(caOutPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            l.Protocols = HttpProtocols.Http1AndHttp2;
            l.UseHttps(serverCert);
        }));
        var app = builder.Build();
        var secrets = new Dictionary<(string Ns, string Name), JsonObject>();
        long version = 0;

        IResult Status(int code, string reason) => Results.Json(new { kind = "Status", status = "Failure", reason, code }, statusCode: code);

        // después del ruteo, así el namespace de la ruta ya está leído
        app.UseRouting();
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization != "Bearer " + token) await Status(401, "Unauthorized").ExecuteAsync(ctx);
            else if (ctx.Request.RouteValues["ns"] is string ns && !namespaces.Contains(ns)) await Status(404, "NotFound").ExecuteAsync(ctx);
            else await next();
        });

        app.MapGet("/api/v1/namespaces/{ns}", (string ns) => Results.Json(new { kind = "Namespace", metadata = new { name = ns } }));
        app.MapGet("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name) =>
        {
            lock (secrets) return secrets.TryGetValue((ns, name), out var s) ? Results.Text(s.ToJsonString(), "application/json") : Status(404, "NotFound");
        });
        app.MapPost("/api/v1/namespaces/{ns}/secrets", async (string ns, HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            var name = (string?)body["metadata"]?["name"];
            if (name is null) return Status(422, "Invalid");
            lock (secrets)
            {
                if (secrets.ContainsKey((ns, name))) return Status(409, "AlreadyExists");
                body["metadata"]!["resourceVersion"] = (++version).ToString();
                secrets[(ns, name)] = body;
                return Results.Text(body.ToJsonString(), "application/json", statusCode: 201);
            }
        });
        app.MapPut("/api/v1/namespaces/{ns}/secrets/{name}", async (string ns, string name, HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            lock (secrets)
            {
                if (!secrets.TryGetValue((ns, name), out var current)) return Status(404, "NotFound");
                var sent = (string?)body["metadata"]?["resourceVersion"];
                if (sent is not null && sent != (string?)current["metadata"]!["resourceVersion"]) return Status(409, "Conflict");
                body["metadata"] ??= new JsonObject();
                body["metadata"]!["resourceVersion"] = (++version).ToString();
                secrets[(ns, name)] = body;
                return Results.Text(body.ToJsonString(), "application/json");
            }
        });
        app.MapDelete("/api/v1/namespaces/{ns}/secrets/{name}", (string ns, string name) =>
        {
            lock (secrets) return secrets.Remove((ns, name)) ? Results.Json(new { kind = "Status", status = "Success" }) : Status(404, "NotFound");
        });
        return app;
    }

    /// <summary>Its own CA (PEM written to caOutPath) and a server certificate for localhost signed by it.</summary>
    private static X509Certificate2 MakeCertificates(string caOutPath)
    {
        using var caKey = RSA.Create(2048);
        var caReq = new CertificateRequest("CN=Stand-in Kubernetes CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(caOutPath, ca.ExportCertificatePem());

        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var leaf = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(6), RandomNumberGenerator.GetBytes(8));
        using var withKey = leaf.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
