/*
 * Does the hub's part for one connector from a terminal, as the Connector Tester's "Tester la
 * connexion" does: the definition is read from a settings file, its Type created, filled, added
 * to the light hub, initialized and connected; each path given is registered. Every log message
 * and handle change is printed. Each line typed as path=value is written through the hub; an
 * empty line or the end of input disconnects and ends.
 */
using ConnectorTester;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: ConnectorHost <appsettings.json> <connector name> [path ...]");
    return 2;
}

var hub = new LightHubContext(args[0]);
var definition = hub.HubSettings.Connectors.FirstOrDefault(d => d.Name == args[1]);
if (definition is null)
{
    Console.Error.WriteLine($"No connector named '{args[1]}' in {args[0]}.");
    return 2;
}
hub.Logs.Subscribe(new Printer<LogMessage>(m => Console.WriteLine($"[{m.Severity}] {m.Origin.Name} : {m.Text}")));
hub.HandleChanges.Subscribe(new Printer<HandleSnapshot>(s => Console.WriteLine($"{s.Path} = {s.Value} ({s.Status}) {s.StatusMessage}")));

var connector = (IConnector)Activator.CreateInstance(Type.GetType(definition.Type, throwOnError: true)!)!;
connector.Context = hub;
definition.Fill(connector);
hub.AddConnector(connector);
await connector.Initialize();
if (!await connector.Connect())
{
    Console.Error.WriteLine("Connect failed.");
    return 1;
}
foreach (var path in args[2..]) Console.WriteLine(hub.RegisterHandle(path).Message);

while (Console.ReadLine() is { Length: > 0 } line)
{
    // The value follows the last '=', since paths may hold '=' themselves.
    var separator = line.LastIndexOf('=');
    if (separator <= 0)
    {
        Console.WriteLine("Type path=value, or an empty line to stop.");
        continue;
    }
    var result = await hub.WriteValue(line[..separator], line[(separator + 1)..]);
    Console.WriteLine(result.IsSuccessFull ? $"Written ({result.Status})." : $"Refused ({result.Status}) : {result.ExceptionMessage}");
}

await connector.Disconnect();
hub.RemoveConnector(connector);
(connector as IDisposable)?.Dispose();
return 0;

sealed class Printer<T>(Action<T> print) : IObserver<T>
{
    public void OnNext(T value) => print(value);
    public void OnCompleted() { }
    public void OnError(Exception error) { }
}
