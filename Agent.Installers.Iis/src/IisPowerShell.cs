namespace Agent.Installers.Iis;

using System.Globalization;
using ControlPlane.Core.Contracts;

/// <summary>
/// Los scripts PowerShell (módulo WebAdministration) que ejecuta <see cref="WsManIisOps"/>. Cada
/// valor entra entre comillas simples, con sus comillas duplicadas, así ninguno puede cerrar la cadena.
/// </summary>
public static class IisPowerShell
{
    private const string Cabecera = "$ErrorActionPreference = 'Stop'\nImport-Module WebAdministration\n";
    private const string SinSitio = "if (-not (Get-Website | Where-Object { $_.Name -eq $site })) { exit 65 }\n";
    private const string BindingActual = "$b = Get-WebBinding -Name $site -Protocol https -Port $port -HostHeader $hostName\n";

    /// <summary>Una línea por binding https: el sitio, un tabulador y su bindingInformation.</summary>
    public static string EnumerateHttpsBindings()
        => Cabecera + "Get-Website | ForEach-Object { $s = $_.Name; $_.Bindings.Collection | Where-Object { $_.protocol -eq 'https' } | "
           + "ForEach-Object { \"$s`t$($_.bindingInformation)\" } }\n";

    /// <summary>La huella del almacén enlazada; exit 65 sin el sitio, 66 sin ese binding https.</summary>
    public static string GetBoundThumbprint(string site, string hostname, int port)
        => Cabecera + Binding(site, hostname, port) + SinSitio + BindingActual
           + "if (-not $b -or -not $b.certificateHash) { exit 66 }\n$b.certificateHash\n";

    /// <summary>Exit 65 cuando el sitio no existe.</summary>
    public static string SiteExists(string site) => Cabecera + "$site = " + Citar(site) + "\n" + SinSitio;

    public static string GetCertificateSha256(string storeThumbprint)
        => "$ErrorActionPreference = 'Stop'\n$thumb = " + Citar(storeThumbprint) + "\n"
           + "$c = Get-Item -Path ('Cert:\\LocalMachine\\My\\' + $thumb)\n"
           + "[BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($c.RawData)).Replace('-', '')\n";

    /// <summary>Importa el PFX en LocalMachine\My y escribe la huella del almacén.</summary>
    public static string ImportPfx(byte[] pfxBytes, string password)
        => "$ErrorActionPreference = 'Stop'\n$pfx = " + Citar(Convert.ToBase64String(pfxBytes)) + "\n$pass = " + Citar(password) + "\n"
           + "$path = [IO.Path]::GetTempFileName()\n[IO.File]::WriteAllBytes($path, [Convert]::FromBase64String($pfx))\n"
           + "$secure = New-Object Security.SecureString\nforeach ($ch in $pass.ToCharArray()) { $secure.AppendChar($ch) }\n"
           + "try { (Import-PfxCertificate -FilePath $path -CertStoreLocation Cert:\\LocalMachine\\My -Password $secure).Thumbprint } "
           + "finally { Remove-Item $path }\n";

    /// <summary>Sustituye el binding https host:puerto del sitio por uno con ese certificado de My.</summary>
    public static string Bind(string site, string hostname, int port, string thumbprint)
        => Cabecera + Binding(site, hostname, port) + "$thumb = " + Citar(thumbprint) + "\n" + BindingActual
           + "if ($b) { $b | Remove-WebBinding }\n"
           + "New-WebBinding -Name $site -Protocol https -Port $port -HostHeader $hostName -SslFlags $(if ($hostName) { 1 } else { 0 })\n"
           + "(Get-WebBinding -Name $site -Protocol https -Port $port -HostHeader $hostName).AddSslCertificate($thumb, 'My')\n";

    /// <summary>Retira el binding https host:puerto si existe.</summary>
    public static string Unbind(string site, string hostname, int port)
        => Cabecera + Binding(site, hostname, port) + BindingActual + "if ($b) { $b | Remove-WebBinding }\n";

    /// <summary>Lee la salida de <see cref="EnumerateHttpsBindings"/>: <c>sitio\tip:puerto:host</c> por línea.</summary>
    public static IReadOnlyList<IisHttpsBinding> ParseBindings(string stdout)
    {
        var bindings = new List<IisHttpsBinding>();
        foreach (var line in stdout.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains('\t')))
        {
            var tab = line.LastIndexOf('\t');
            var info = line[(tab + 1)..].Trim();
            var hostAt = info.LastIndexOf(':');
            var portAt = hostAt < 0 ? -1 : info.LastIndexOf(':', hostAt - 1);
            if (portAt < 0 || !int.TryParse(info[(portAt + 1)..hostAt], NumberStyles.None, CultureInfo.InvariantCulture, out var port)) continue;
            bindings.Add(new IisHttpsBinding(line[..tab], info[(hostAt + 1)..], port));
        }
        return bindings;
    }

    private static string Binding(string site, string hostname, int port)
        => "$site = " + Citar(site) + "\n$hostName = " + Citar(hostname) + "\n$port = " + port.ToString(CultureInfo.InvariantCulture) + "\n";

    private static string Citar(string value) => RemoteScript.Quote(value);
}
