// dotnet run --project example -- <vault.json> <command> <file.json>
// Construye las clases reales del agente, corre un comando leído del JSON y escribe el resultado como JSON.
using System.Text.Json;
using Agent.Challenges;
using Agent.Handlers;
using Agent.Installers.FileReload;
using Agent.Installers.Iis;
using Agent.Installers.Kubernetes;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Stubs.WindowsHost;

// Exactly three arguments are needed: the secret store file, the command name and the command's
// JSON file; otherwise usage goes to stderr and the exit code is 2, kept apart from the 1 of a
// failed command.
if (args.Length != 3)
{
    Console.Error.WriteLine("uso: <vault.json> deploy|issue-internal-ca|http-challenge|test-connection|enumerate-endpoints <file.json>");
    return 2;
}

// Web defaults read and write camelCase, case-insensitive property names, so the command files and
// the printed result use that shape.
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var text = File.ReadAllText(args[2]);
// Each branch deserializes the whole file as the type its command expects, so one file serves
// exactly one command.
T Read<T>() => JsonSerializer.Deserialize<T>(text, json)!;
var ct = CancellationToken.None;

// The same broker goes to every installer and to the deploy handler; issue-internal-ca gets the
// store itself.
var store = new FileSecretStore(args[0]);
var broker = new SecretLeaseBroker(store);
var windowsHost = new StandInWindowsHost(Path.Combine(AppContext.BaseDirectory, "windows-host.json"));
var files = new ShellFileReloadOpsFactory();
ITargetInstaller[] installers =
[
    new FileReloadTargetInstaller("Nginx", files, broker),
    new FileReloadTargetInstaller("Apache", files, broker),
    new FileReloadTargetInstaller("HAProxy", files, broker),
    new KubernetesTargetInstaller(new KubernetesClient(), broker),
    new IisTargetInstaller(new IisOpsFactory(windowsHost), broker),
];

// El instalador del tipo del destino prueba su conexión dentro de un lease de test-connection.
async Task<ConnectionTestResult> TestConnectionAsync(EndpointCommand c)
{
    // The first installer whose TargetType matches, ignoring case, is used only if it also
    // implements IConnectionTester; a matching installer without it is reported as
    // target-type-not-supported too.
    var tester = installers.FirstOrDefault(i => string.Equals(i.TargetType, c.TargetType, StringComparison.OrdinalIgnoreCase)) as IConnectionTester;
    if (tester is null) return new ConnectionTestResult(false, "target-type-not-supported");
    // The lease covers exactly the awaited test and is disposed when it returns or throws.
    using (broker.Open(c.TargetType, c.SiteName, SecretLeaseOperation.TestConnection))
        return await tester.TestAsync(new ConnectionTestTarget(c.SiteName, c.Hostname, c.Port), ct);
}

// Los endpoints TLS que el destino sirve, dentro de un lease de enumerate-endpoints.
async Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateEndpointsAsync(EndpointCommand c)
{
    var enumerator = installers.FirstOrDefault(i => string.Equals(i.TargetType, c.TargetType, StringComparison.OrdinalIgnoreCase)) as ITargetEndpointEnumerator;
    // An unknown type or an installer without ITargetEndpointEnumerator yields an empty list, not
    // an error.
    if (enumerator is null) return [];
    using (broker.Open(c.TargetType, c.SiteName, SecretLeaseOperation.EnumerateEndpoints))
        return await enumerator.EnumerateEndpointsAsync(new TargetEndpointQuery(c.SiteName, c.Hostname, c.Port), ct);
}

object result = args[1] switch
{
    "deploy" => await new DeployCertificateHandler(installers, broker, new ServedCertificateProbe())
        .HandleAsync(Read<DeployCertificateCommand>(), ct),
    "issue-internal-ca" => await new IssueFromInternalCaHandler(store, windowsHost)
        .HandleAsync(Read<IssueFromInternalCaCommand>(), ct),
    "http-challenge" => await new PublishHttpChallengeHandler(new HttpChallengeWriter())
        .HandleAsync(Read<PublishHttpChallengeCommand>(), ct),
    "test-connection" => await TestConnectionAsync(Read<EndpointCommand>()),
    "enumerate-endpoints" => await EnumerateEndpointsAsync(Read<EndpointCommand>()),
    _ => AgentCommandResult.Fail("comando desconocido: " + args[1]),
};
Console.WriteLine(JsonSerializer.Serialize(result, json));
// Exit code 0 for a successful result and for any endpoint list, even empty; 1 for failures,
// including an unknown command.
return result is AgentCommandResult { Success: true } or ConnectionTestResult { Success: true } or IReadOnlyList<EnumeratedTargetEndpoint> ? 0 : 1;

/// <summary>Un endpoint de un destino: el archivo de test-connection y de enumerate-endpoints.</summary>
internal sealed record EndpointCommand(string TargetType, string SiteName, string Hostname, int Port);
