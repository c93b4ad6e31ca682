/*
 * Tests how nginx, Apache and HAProxy dumps are parsed and how their TLS lines and binds are
 * rewritten. Also covers the block rewriter that edits real files and undoes them from a marker
 * file, the naming and path rules for certificate files, and the refusal of a plan when an
 * uncovered name shares a path.
 */
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;

/// <summary>Las reglas sobre las que descansa el despliegue por archivos.</summary>
public class FileReloadRulesTests
{
    [Fact]
    public void NginxDumpGivesServerBlocksWithFileLineNamesAndPorts()
    {
        var dump = "# configuration file /etc/nginx/nginx.conf:\nhttp {\n    upstream app { server 10.0.0.1:8080; }\n    server {\n        listen [::]:8443 ssl;\n"
                   + "        server_name a.test b.test;\n        location / { listen 1; }\n    }\n}\n\n"
                   + "# configuration file /etc/nginx/sites-enabled/x:\n# comentario\nserver\n{\n    listen 127.0.0.1:443 ssl; listen 80;\n}\nstream { server { listen 9000; } }\n";
        // The upstream's server line, the listen inside location and the stream block add nothing;
        // a block without server_name gets a null name, and two listens on one line give 443 and
        // 80.
        Assert.Equal([("a.test", "b.test", "8443", "/etc/nginx/nginx.conf", 3), (null, "", "443,80", "/etc/nginx/sites-enabled/x", 2)],
            NginxConfigDump.Parse(dump).ServerBlocks.Select(b =>
                (b.ServerName, string.Join(',', b.Aliases), string.Join(',', b.Ports), b.ConfigFile, b.ConfigLine)).ToArray());
    }

    [Fact]
    public void ApacheDumpGivesNameVhostsAliasesAndSingleVhosts()
    {
        var output = "VirtualHost configuration:\n*:443                  is a NameVirtualHost\n         default server www.test (/etc/apache2/sites-enabled/ssl.conf:2)\n"
                     + "         port 443 namevhost www.test (/etc/apache2/sites-enabled/ssl.conf:2)\n                 alias w.test\n                 wild alias *.w.test\n"
                     + "         port 443 namevhost api.test (/etc/apache2/sites-enabled/api.conf:10)\n*:80                   plain.test (/etc/apache2/sites-enabled/000-default.conf:1)\nServerRoot: \"/etc/apache2\"\n";
        // The default server line adds no extra entry, alias and wild alias attach to the
        // namevhost above them, and a named *:80 line is a single vhost on port 80.
        Assert.Equal([("www.test", "w.test,*.w.test", "/etc/apache2/sites-enabled/ssl.conf", 2, 443), ("api.test", "", "/etc/apache2/sites-enabled/api.conf", 10, 443),
                ("plain.test", "", "/etc/apache2/sites-enabled/000-default.conf", 1, 80)],
            ApacheVirtualHostDump.Parse(output).Select(v => (v.ServerName, string.Join(',', v.Aliases), v.ConfigFile, v.ConfigLine, v.Port)).ToArray());
    }

    [Fact]
    public void TlsLinesAreReadAndRewrittenInPlace()
    {
        var nginx = "server {\n  listen 80;\n}\nserver {\n  listen 443 ssl;\n  ssl_certificate /old.crt; ssl_protocols TLSv1.3;\n  location / { ssl_certificate /inner.crt; }\n  ssl_certificate_key /old.key;\n}\n";
        Assert.Null(NginxServerTlsDirectives.Read(nginx, 1));
        Assert.Equal(new NginxTlsDirectives("/old.crt", "/old.key", null!), NginxServerTlsDirectives.Read(nginx, 4));
        var rewritten = NginxServerTlsDirectives.Rewrite(nginx, 4, "/c/n.crt", "/c/p/n.key", "n");
        // The marker and both new directives take the place of the first ssl_certificate,
        // ssl_protocols moves to its own line, the old key line is dropped and the nested location
        // is left untouched.
        Assert.Equal("server {\n  listen 80;\n}\nserver {\n  listen 443 ssl;\n  # clm-certificate n\n  ssl_certificate /c/n.crt;\n  ssl_certificate_key /c/p/n.key;\n"
                     + "  ssl_protocols TLSv1.3;\n  location / { ssl_certificate /inner.crt; }\n}\n", rewritten);
        Assert.Equal(new NginxTlsDirectives("/c/n.crt", "/c/p/n.key", "n"), NginxServerTlsDirectives.Read(rewritten, 4));

        var apache = "<VirtualHost *:443>\n    ServerName a\n    SSLCertificateFile \"/old.crt\"\n    SSLCertificateChainFile /chain.pem\n    SSLCertificateKeyFile /old.key\n</VirtualHost>\n";
        // Quotes around a path are dropped on read; the rewrite removes the chain directive, and
        // the marker ends up directly after ServerName.
        Assert.Equal(new VhostTlsDirectives("/old.crt", "/old.key", "/chain.pem", null), ApacheVhostTlsDirectives.Read(apache, 1));
        var vhost = ApacheVhostTlsDirectives.Rewrite(apache, 1, "/n.crt", "/n.key", "n");
        Assert.Equal(new VhostTlsDirectives("/n.crt", "/n.key", null, "n"), ApacheVhostTlsDirectives.Read(vhost, 1));
        Assert.StartsWith("<VirtualHost *:443>\n    ServerName a\n    # clm-certificate n\n", vhost);

        var haproxy = "frontend f\n  bind :443 ssl crt /a.pem crt /b.pem # main\n  bind :8443 ssl alpn h2\n";
        // An existing crt is replaced in place, keeping the second crt and the comment; a TLS bind
        // without crt gets one right after ssl.
        Assert.Equal("frontend f\n  bind :443 ssl crt /n.pem crt /b.pem # main\n  bind :8443 ssl crt /n.pem alpn h2\n",
            HAProxyBindRewriter.Rewrite(HAProxyBindRewriter.Rewrite(haproxy, 2, "/n.pem"), 3, "/n.pem"));
    }

    [Fact]
    public void HAProxyPlanRewritesTheTlsBindsOfThePortThatDoNotServeTheBundle()
    {
        var parsed = HAProxyConfigParser.Parse("global\n  daemon\nfrontend a\n  bind :443 ssl crt /etc/x/old.pem\n  bind :443 ssl crt /c/n.pem\n  bind :80\n"
                                               + "listen b\n  bind *:443 ssl crt /c/other.test.pem\n  bind :443 ssl crt /c/wildcard.example.test.pem\n  bind ipv4@:8443 ssl crt /c\n"
                                               + "  bind :443 ssl crt /c/www.example.test.pem\n");
        var plan = HAProxyBindRewritePlan.Build(parsed, ["www.example.test"], "/c/n.pem", "/c", 443);
        Assert.Equal([4, 11], plan.ToRewrite.Select(r => r.Bind.Linea));
        // On 8443 the only TLS bind names the directory /c itself, and the plan leaves it alone.
        Assert.Empty(HAProxyBindRewritePlan.Build(parsed, ["a.test"], "/c/n.pem", "/c", 8443).ToRewrite);
    }

    [Fact]
    public async Task ConfigBlockRewriterRewritesBottomUpAndUndoesFromItsMarker()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        await using var ops = new ShellFileReloadOps();
        var rewriter = new ConfigBlockRewriter(ops);
        File.WriteAllText(dir + "/a.conf", "one\ntwo\nthree\n");
        await rewriter.ApplyAsync(dir + "/m", [new BloqueAEscribir(dir + "/a.conf", 1), new BloqueAEscribir(dir + "/a.conf", 3)],
            (text, line) => string.Join('\n', text.Split('\n').SelectMany((l, i) => i == line - 1 ? new[] { "# edited", l } : [l])), default);
        Assert.Equal("# edited\none\ntwo\n# edited\nthree\n", File.ReadAllText(dir + "/a.conf"));

        Assert.True(await rewriter.UndoAsync(dir + "/m", default));
        Assert.Equal("one\ntwo\nthree\n", File.ReadAllText(dir + "/a.conf"));
        // Undo restores the file from the marker at dir/m, and a second undo returns false.
        Assert.False(await rewriter.UndoAsync(dir + "/m", default));
    }

    [Fact]
    public void CanonicalNamesAndPaths()
    {
        // The common name is lowercased and a leading * becomes wildcard; without a common name,
        // the SAN DNS name is used, and a common name that is not a file name is refused even when
        // a usable SAN exists.
        Assert.Equal("wildcard.example.test", CanonicalCertificatePaths.NameFor(TestCert.Make("*.Example.test").CertPem));
        Assert.Equal("san.example.test", CanonicalCertificatePaths.NameFor(NoCommonName("san.example.test")));
        Assert.Equal("certificate-name-not-a-filename",
            Assert.Throws<TargetOperationFailedException>(() => CanonicalCertificatePaths.NameFor(TestCert.Make("a/../b", ["ok.test"]).CertPem)).Published);

        var canonical = new FileReloadConnection(UsesCanonicalPaths: true, CertDirectory: "/c/");
        // CertDirectory /c/ gives /c/n.crt, not /c//n.crt, with the key under private/; when the
        // key shares the file, both paths become one .pem.
        Assert.Equal(new CertificateFileSet("/c/n.crt", "/c/private/n.key", null, true), CanonicalCertificatePaths.Resolve(canonical, "n", false));
        Assert.Equal(new CertificateFileSet("/c/n.pem", "/c/n.pem", null, true), CanonicalCertificatePaths.Resolve(canonical, "n", true));
        Assert.Equal("canonical-name-empty", Assert.Throws<TargetOperationFailedException>(() => CanonicalCertificatePaths.Resolve(canonical, "", false)).Published);

        var own = new FileReloadConnection(CertPath: "/s.crt", ChainPath: "/chain.pem");
        // With the key in the certificate file, the key path is CertPath and the chain passes
        // through; a separate key with no key path fails, and with no CertPath the error is
        // cert-path-missing.
        Assert.Equal(new CertificateFileSet("/s.crt", "/s.crt", "/chain.pem", false), CanonicalCertificatePaths.Resolve(own, "", true));
        Assert.Equal("key-path-missing", Assert.Throws<TargetOperationFailedException>(() => CanonicalCertificatePaths.Resolve(own, "", false)).Published);
        Assert.Equal("cert-path-missing", Assert.Throws<TargetOperationFailedException>(() => CanonicalCertificatePaths.Resolve(new FileReloadConnection(), "", false)).Published);
    }

    private static string NoCommonName(string dns)
    {
        // One-day self-signed certificate whose subject is only O=Example, so its DNS name exists
        // only in the SAN.
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var req = new System.Security.Cryptography.X509Certificates.CertificateRequest("O=Example", key,
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
        san.AddDnsName(dns);
        req.CertificateExtensions.Add(san.Build());
        return req.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).ExportCertificatePem();
    }

    [Fact]
    public void APathSharedWithAnUncoveredSiteRefusesThePlan()
    {
        var shared = ApacheVhostRewritePlan.Build(
            [(new ApacheVirtualHost("www.example.test", [], "/a.conf", 1), new VhostTlsDirectives("/c/n.crt", "/c/n.key", null, null)),
             (new ApacheVirtualHost("other.test", [], "/b.conf", 1), new VhostTlsDirectives("/c//./n.crt", "/o.key", null, null))],
            ["www.example.test"], "n", "/c/n.crt", "/c/n.key", "www.example.test");
        // /c//./n.crt is the new /c/n.crt once normalised, and other.test is uncovered, so the
        // whole plan is refused with nothing to rewrite.
        Assert.Equal(ApacheVhostRewritePlan.SharedPathRefusal, shared.RefusalReason);
        Assert.Empty(shared.ToRewrite);

        var nginx = NginxServerRewritePlan.Build(
            [(new NginxServerBlock("other.test", [], [443], "/b.conf", 1), new NginxTlsDirectives("/o.crt", "/c/n.key", null!)),
             (new NginxServerBlock("www.example.test", [], [443], "/a.conf", 1), null)],
            ["www.example.test"], "n", "/c/n.crt", "/c/n.key", "www.example.test");
        // Here the uncovered block already uses the new key path /c/n.key.
        Assert.Equal("vhost-path-shared-with-uncovered-name", nginx.RefusalReason);

        var ok = NginxServerRewritePlan.Build(
            [(new NginxServerBlock("www.example.test", ["api.example.test"], [443], "/a.conf", 1), new NginxTlsDirectives("/x.crt", "/x.key", null!)),
             (new NginxServerBlock("api.example.test", [], [80], "/a.conf", 9), null), (new NginxServerBlock("m.example.test", [], [80], "/a.conf", 20), null)],
            ["*.example.test"], "n", "/c/n.crt", "/c/n.key", "www.example.test");
        Assert.Null(ok.RefusalReason);
        // The wildcard covers all three names, but api.example.test already has TLS as an alias of
        // the www block, so only m.example.test lacks TLS and only the www block is rewritten.
        Assert.Equal(["m.example.test"], ok.CoveredNamesWithoutTls);
        Assert.Single(ok.ToRewrite);
    }
}
