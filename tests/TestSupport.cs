using ConnectorTester;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Connectors;

namespace Backend.Tests;

/// <summary>Keeps every value an observable pushes.</summary>
internal sealed class Recorder<T> : IObserver<T>
{
    private readonly List<T> _items = [];
    public bool Completed { get; private set; }
    public T[] Items { get { lock (_items) return _items.ToArray(); } }
    public void OnNext(T value) { lock (_items) _items.Add(value); }
    public void OnCompleted() => Completed = true;
    public void OnError(Exception error) { }
}

internal static class TestSupport
{
    /// <summary>A tester hub on an empty folder of its own.</summary>
    public static LightHubContext NewHub(out string folder)
    {
        folder = Directory.CreateTempSubdirectory("backend-tests-").FullName;
        return new LightHubContext(Path.Combine(folder, "appsettings.json"));
    }

    /// <summary>
    /// Joins a connector as the tester does: its definition saved in the hub settings, Context,
    /// Fill, AddConnector, Initialize, then Connect, whose result is returned.
    /// </summary>
    public static async Task<bool> Start(LightHubContext hub, IConnector connector, string name, string pattern, string connectionString, params (string Key, string Value)[] properties)
    {
        var definition = hub.HubSettings.Connectors.FirstOrDefault(d => d.Name == name);
        if (definition is null)
        {
            definition = new ConnectorDefinition { Name = name, Pattern = pattern, ConnectionString = connectionString, Properties = properties.Select(p => new Property { Key = p.Key, Value = p.Value }).ToList() };
            hub.HubSettings.Connectors.Add(definition);
        }
        connector.Context = hub;
        definition.Fill(connector);
        hub.AddConnector(connector);
        await connector.Initialize();
        return await connector.Connect();
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The awaited condition did not come true.");
            await Task.Delay(50);
        }
    }
}
