using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;

namespace Agent.CertificateAuthorities;

/// <summary>La conexión WS-Man al servidor de la CA interna, tal como se guarda en el vault.</summary>
public sealed record AdCsConnection(
    string? Host, int? Port = null, bool UseHttps = true, string? Username = null, string? Password = null, string? ServerThumbprint = null)
{
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Null para el JSON <c>null</c>; JsonException si no se puede leer.</summary>
    public static AdCsConnection? FromVaultJson(string json) => JsonSerializer.Deserialize<AdCsConnection>(json, Opts);

    public WsManEndpoint ToWsManEndpoint()
    {
        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("La conexión de la CA interna no tiene host.");
        return new WsManEndpoint(Host.Trim(), Port ?? (UseHttps ? 5986 : 5985), UseHttps, Username, Password, ServerThumbprint);
    }
}

/// <summary>Lo que la CA contestó, leído de las marcas del script.</summary>
public sealed record AdCsSalida(int? NumeroDePeticion, bool QuedoPendiente, bool FueDenegada, byte[]? CertificadoDer, byte[]? CadenaDer);

/// <summary>El PowerShell que pide el certificado a la CA empresarial con certreq.</summary>
public static class AdCsPowerShell
{
    public const string MarcaNumero = "ADCS-REQUEST-ID:";
    public const string MarcaEstado = "ADCS-STATUS:";
    public const string MarcaCertificado = "ADCS-CERT:";
    public const string MarcaCadena = "ADCS-CHAIN:";

    /// <summary>
    /// Envía el CSR a la CA con la plantilla y escribe lo que volvió entre marcas: el número de
    /// petición, PENDING o DENIED, y el certificado y la cadena en base64.
    /// </summary>
    public static string Emitir(byte[] csrDer, string caConfig, string template, string tempDir)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"$base = Join-Path {Citar(tempDir)} ([guid]::NewGuid().ToString('N'))");
        sb.AppendLine("$req = \"$base.req\"; $cer = \"$base.cer\"; $p7b = \"$base.p7b\"; $rsp = \"$base.rsp\"");
        sb.AppendLine($"[IO.File]::WriteAllBytes($req, [Convert]::FromBase64String({Citar(Convert.ToBase64String(csrDer))}))");
        sb.AppendLine("try {");
        sb.AppendLine($"  $salida = (& certreq.exe -submit -q -config {Citar(caConfig)} -attrib {Citar("CertificateTemplate:" + template)} $req $cer $p7b $rsp 2>&1 | Out-String)");
        sb.AppendLine("  Write-Output $salida");
        sb.AppendLine($"  if ($salida -match 'RequestId:\\s*\"?(\\d+)') {{ Write-Output ('{MarcaNumero}' + $Matches[1]) }}");
        sb.AppendLine($"  if ($salida -match 'pending') {{ Write-Output '{MarcaEstado}PENDING' }} elseif ($salida -match 'denied') {{ Write-Output '{MarcaEstado}DENIED' }}");
        sb.AppendLine($"  if (Test-Path $cer) {{ Write-Output ('{MarcaCertificado}' + [Convert]::ToBase64String((New-Object Security.Cryptography.X509Certificates.X509Certificate2($cer)).RawData)) }}");
        sb.AppendLine($"  if (Test-Path $p7b) {{ Write-Output ('{MarcaCadena}' + [Convert]::ToBase64String([IO.File]::ReadAllBytes($p7b))) }}");
        sb.AppendLine("} finally { Remove-Item -Force -ErrorAction SilentlyContinue $req, $cer, $p7b, $rsp }");
        return sb.ToString();
    }

    /// <summary>Lee las marcas de la salida del script; una marca ilegible se ignora.</summary>
    public static AdCsSalida Leer(string output)
    {
        int? numero = null;
        bool pendiente = false, denegada = false;
        byte[]? cert = null, cadena = null;
        foreach (var linea in output.Split('\n').Select(l => l.Trim()))
        {
            if (linea.StartsWith(MarcaNumero, StringComparison.Ordinal) && int.TryParse(linea[MarcaNumero.Length..], out var n)) numero = n;
            else if (linea == MarcaEstado + "PENDING") pendiente = true;
            else if (linea == MarcaEstado + "DENIED") denegada = true;
            else if (linea.StartsWith(MarcaCertificado, StringComparison.Ordinal)) cert = Base64(linea[MarcaCertificado.Length..]);
            else if (linea.StartsWith(MarcaCadena, StringComparison.Ordinal)) cadena = Base64(linea[MarcaCadena.Length..]);
        }
        return new AdCsSalida(numero, pendiente, denegada, cert, cadena);
    }

    private static byte[]? Base64(string text)
    {
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    private static string Citar(string value) => RemoteScript.Quote(value);
}
