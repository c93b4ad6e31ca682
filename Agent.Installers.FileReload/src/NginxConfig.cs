using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Installers.FileReload;

/// <summary>Un bloque <c>server</c>: su server_name, alias, puertos, y el archivo y la línea de su <c>server {</c>.</summary>
public sealed record NginxServerBlock(string? ServerName, IReadOnlyList<string> Aliases, IReadOnlyList<int> Ports, string? ConfigFile, int ConfigLine);

/// <summary>
/// La configuración efectiva que imprime <c>nginx -T</c>: cada archivo después de una línea
/// <c># configuration file RUTA:</c>.
/// </summary>
public sealed partial record NginxConfigDump(IReadOnlyList<NginxServerBlock> ServerBlocks)
{
    [GeneratedRegex(@"^# configuration file (.+):\s*$")]
    private static partial Regex Cabecera();

    public static NginxConfigDump Parse(string dump)
    {
        var blocks = new List<NginxServerBlock>();
        string? file = null;
        var text = new StringBuilder();
        void Flush()
        {
            if (file is not null) blocks.AddRange(ServerBlocksOf(text.ToString(), file));
            text.Clear();
        }
        foreach (var line in dump.Split('\n'))
        {
            var m = Cabecera().Match(line.TrimEnd('\r'));
            if (m.Success)
            {
                Flush();
                file = m.Groups[1].Value;
            }
            else text.Append(line).Append('\n');
        }
        Flush();
        return new NginxConfigDump(blocks);
    }

    /// <summary>Los bloques server de un archivo, en su raíz o dentro de <c>http</c>.</summary>
    private static IEnumerable<NginxServerBlock> ServerBlocksOf(string text, string file)
    {
        var stack = new Stack<string>();
        var words = new List<(string Text, int Line)>();
        (int Line, int Depth, List<string> Names, List<int> Ports)? actual = null;
        foreach (var (token, line) in NginxTokens.Scan(text))
        {
            if (token.StartsWith('#')) continue;
            if (token == "{")
            {
                var name = words.Count > 0 ? words[0].Text : "";
                if (name == "server" && actual is null && (stack.Count == 0 || stack.Peek() == "http"))
                    actual = (words[0].Line, stack.Count + 1, [], []);
                stack.Push(name);
            }
            else if (token == "}")
            {
                if (actual is { } a && stack.Count == a.Depth)
                {
                    var names = a.Names.Where(n => n.Length > 0).ToList();
                    yield return new NginxServerBlock(names.FirstOrDefault(), names.Skip(1).ToArray(),
                        a.Ports.Count > 0 ? a.Ports.Distinct().ToArray() : [80], file, a.Line);
                    actual = null;
                }
                if (stack.Count > 0) stack.Pop();
            }
            else if (token == ";")
            {
                if (actual is { } a && stack.Count == a.Depth && words.Count > 1)
                {
                    if (words[0].Text == "server_name") a.Names.AddRange(words.Skip(1).Select(w => w.Text));
                    else if (words[0].Text == "listen" && PortOf(words[1].Text) is { } port) a.Ports.Add(port);
                }
            }
            else
            {
                words.Add((token, line));
                continue;
            }
            words.Clear();
        }
    }

    /// <summary><c>443</c>, <c>[::]:443</c>, <c>127.0.0.1:8443</c>; sólo una dirección es el 80; un socket unix no tiene puerto.</summary>
    private static int? PortOf(string listen)
    {
        if (listen.StartsWith("unix:", StringComparison.Ordinal)) return null;
        var port = listen.Contains(':') && !listen.EndsWith(']') ? listen[(listen.LastIndexOf(':') + 1)..] : listen;
        return int.TryParse(port, out var p) ? p : 80;
    }
}

/// <summary>Las palabras, llaves, punto y coma y comentarios de una configuración de nginx, con su línea.</summary>
internal static class NginxTokens
{
    public static IEnumerable<(string Text, int Line)> Scan(string text)
    {
        var line = 1;
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '\n') { line++; i++; }
            else if (char.IsWhiteSpace(c)) i++;
            else if (c == '#')
            {
                var end = text.IndexOf('\n', i);
                if (end < 0) end = text.Length;
                yield return (text[i..end].TrimEnd('\r'), line);
                i = end;
            }
            else if (c is '{' or '}' or ';') { yield return (c.ToString(), line); i++; }
            else
            {
                var word = new StringBuilder();
                var at = line;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('{' or '}' or ';'))
                {
                    if (text[i] is '"' or '\'')
                    {
                        var quote = text[i++];
                        for (; i < text.Length && text[i] != quote; i++)
                        {
                            if (text[i] == '\n') line++;
                            word.Append(text[i]);
                        }
                        i++;
                    }
                    else word.Append(text[i++]);
                }
                yield return (word.ToString(), at);
            }
        }
    }

    /// <summary>
    /// Las líneas del bloque que abre en <paramref name="line"/> cuyas sentencias de primer nivel
    /// (o comentarios) cumplen <paramref name="match"/>, y la línea de su llave de cierre.
    /// </summary>
    public static (List<(string Text, int Line, string? Value)> Found, int Close) TopLevel(string text, int line, Func<string, bool> match)
    {
        var found = new List<(string Text, int Line, string? Value)>();
        var depth = 0;
        var statement = new List<(string Text, int Line)>();
        foreach (var (token, at) in Scan(text))
        {
            if (at < line && depth == 0) continue;
            switch (token)
            {
                case "{":
                    depth++;
                    statement.Clear();
                    break;
                case "}":
                    if (--depth == 0) return (found, at);
                    statement.Clear();
                    break;
                case ";":
                    if (depth == 1 && statement.Count > 0 && match(statement[0].Text))
                        found.Add((statement[0].Text, statement[0].Line, statement.Count > 1 ? statement[1].Text : null));
                    statement.Clear();
                    break;
                default:
                    if (!token.StartsWith('#')) statement.Add((token, at));
                    else if (depth == 1 && match(token)) found.Add((token, at, null));
                    break;
            }
        }
        return (found, -1);
    }
}

/// <summary>Lee y reescribe las directivas TLS de un bloque server.</summary>
public static class NginxServerTlsDirectives
{
    /// <summary>La marca que deja un despliegue con el nombre del certificado que el bloque sirve.</summary>
    public const string Marker = "# clm-certificate ";

    private static bool EsTls(string token) => token is "ssl_certificate" or "ssl_certificate_key" || token.StartsWith(Marker, StringComparison.Ordinal);

    /// <summary>Las directivas del bloque que empieza en <paramref name="line"/>; null sin ssl_certificate.</summary>
    public static NginxTlsDirectives? Read(string text, int line)
    {
        var (found, _) = NginxTokens.TopLevel(text, line, EsTls);
        var cert = found.FirstOrDefault(f => f.Text == "ssl_certificate").Value;
        if (cert is null) return null;
        var key = found.FirstOrDefault(f => f.Text == "ssl_certificate_key").Value ?? string.Empty;
        var marker = found.FirstOrDefault(f => f.Text.StartsWith(Marker, StringComparison.Ordinal)).Text?[Marker.Length..].Trim();
        return new NginxTlsDirectives(cert, key, marker!);
    }

    /// <summary>
    /// Apunta ssl_certificate y ssl_certificate_key a los archivos nuevos, cada uno en su línea,
    /// con la marca del certificado; el resto del archivo queda como estaba.
    /// </summary>
    public static string Rewrite(string text, int line, string certFile, string keyFile, string canonicalName)
    {
        var (found, close) = NginxTokens.TopLevel(text, line, EsTls);
        return TlsLines.Replace(text, found.Select(f => f.Line).ToHashSet(), close,
            [Marker + canonicalName, $"ssl_certificate {Arg(certFile)};", $"ssl_certificate_key {Arg(keyFile)};"],
            rest => Regex.Replace(rest, @"^\s*(ssl_certificate(_key)?\s[^;]*;\s*)+", "").Trim());
    }

    private static string Arg(string path) => path.Any(c => char.IsWhiteSpace(c) || c is ';' or '{' or '}' or '#') ? "\"" + path + "\"" : path;
}

/// <summary>Reemplazo por líneas de las directivas TLS de un bloque, para nginx y Apache.</summary>
internal static class TlsLines
{
    /// <summary>
    /// Quita las líneas <paramref name="lines"/> (1-based) y pone <paramref name="nuevas"/> en la
    /// primera, con su sangría; sin ninguna, antes del cierre. Lo que quede de una línea quitada
    /// (según <paramref name="resto"/>) se conserva.
    /// </summary>
    public static string Replace(string text, HashSet<int> lines, int close, string[] nuevas, Func<string, string> resto)
    {
        var all = text.Split('\n').ToList();
        var first = lines.Count > 0 ? lines.Min() : close;
        if (first < 1) throw new FormatException("No se encontró el bloque a reescribir.");
        var indent = lines.Count > 0
            ? Regex.Match(all[first - 1], @"^\s*").Value
            : Regex.Match(all[first - 1], @"^\s*").Value + "    ";
        var result = new List<string>();
        for (var n = 1; n <= all.Count; n++)
        {
            if (n == first) result.AddRange(nuevas.Select(l => indent + l));
            if (!lines.Contains(n)) result.Add(all[n - 1]);
            else if (!all[n - 1].TrimStart().StartsWith('#') && resto(all[n - 1]) is { Length: > 0 } r) result.Add(indent + r);
        }
        return string.Join('\n', result);
    }
}
