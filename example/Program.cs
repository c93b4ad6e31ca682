// dotnet run --project example -- <vault.json> <command> <file.json>
// Construye las clases reales del agente, corre un comando leído del JSON y escribe el resultado como JSON.
using System.Text.Json;
using Agent.Challenges;
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Stubs.WindowsHost;

if (args.Length != 3)
{
    Console.Error.WriteLine("uso: <vault.json> deploy|issue-internal-ca|http-challenge <file.json>");
    return 2;
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var text = File.ReadAllText(args[2]);
T Read<T>() => JsonSerializer.Deserialize<T>(text, json)!;
var ct = CancellationToken.None;

var store = new FileSecretStore(args[0]);
var broker = new SecretLeaseBroker(store);
var windowsHost = new StandInWindowsHost(Path.Combine(AppContext.BaseDirectory, "windows-host.json"));
ITargetInstaller[] installers = [];

AgentCommandResult result = args[1] switch
{
    "deploy" => await new DeployCertificateHandler(installers, broker, new ServedCertificateProbe())
        .HandleAsync(Read<DeployCertificateCommand>(), ct),
    "issue-internal-ca" => await new IssueFromInternalCaHandler(store, windowsHost)
        .HandleAsync(Read<IssueFromInternalCaCommand>(), ct),
    "http-challenge" => await new PublishHttpChallengeHandler(new HttpChallengeWriter())
        .HandleAsync(Read<PublishHttpChallengeCommand>(), ct),
    _ => AgentCommandResult.Fail("comando desconocido: " + args[1]),
};
Console.WriteLine(JsonSerializer.Serialize(result, json));
return result.Success ? 0 : 1;
