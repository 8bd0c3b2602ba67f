/*
 * Integration tests that start real connectors in a tester hub and drive them through the hub's
 * register, write and snapshot calls. HandleChanges is recorded to observe notifications. They
 * cover paths no connector claims, persistent settings with storage-key ownership, and Overmind
 * defined, evolving and metronome-driven handles with their stored database. Connectors join
 * through TestSupport.Start, which sets Context, fills the definition, adds the connector, then
 * runs Initialize and Connect in that order.
 */
using ConnectorTester;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Handles;
using PersistentSettingsConnector = GarteBex.Immersive.Hub.Connectors.PersistentSettings.Connector;
using GarteBex.Immersive.Hub.Connectors.Overmind;
using GarteBex.Immersive.Hub.Connectors.Overmind.Components;

namespace Backend.Tests;

public class LightHubContextTests
{
    [Fact]
    public async Task APathNoConnectorAcceptsIsRefused()
    {
        var hub = TestSupport.NewHub(out _);

        var registration = hub.RegisterHandle("Nowhere://x");
        var write = await hub.WriteValue("Nowhere://x", "1");

        Assert.False(registration.IsSuccessful);
        Assert.NotEmpty(registration.Message);
        Assert.Equal((false, WriteValueResultStatus.NoConnectorFound), (write.IsSuccessFull, write.Status));
    }
}

public class PersistentSettingsTests
{
    private const string Path = "PersistentSettings://Batiment/Consigne";

    [Fact]
    public async Task AWrittenValueIsNotifiedAndReadBackAfterAReconnect()
    {
        var hub = TestSupport.NewHub(out _);
        var changes = new Recorder<HandleSnapshot>();
        hub.HandleChanges.Subscribe(changes);
        var connector = new PersistentSettingsConnector();
        Assert.True(await TestSupport.Start(hub, connector, "Reglages", "PersistentSettings://", ""));

        var first = hub.RegisterHandle(Path);
        Assert.True(first.IsSuccessful);
        // A key never written registers successfully but carries no initial value and the status
        // UnpluggedConnector.
        Assert.Equal((null, HandleStatus.UnpluggedConnector), (first.ConnectorResponse!.InitialValue, first.ConnectorResponse.HandleStatus));

        Assert.True((await hub.WriteValue(Path, "100.25")).IsSuccessFull);
        Assert.True((await hub.WriteValue(Path, "21.5")).IsSuccessFull);
        // Of the two sequential writes, the later one, 21.5, must appear as a Good notification
        // and as the snapshot value.
        Assert.Contains(changes.Items, s => s.Path == Path && s.Value == "21.5" && s.Status == HandleStatus.Good);
        Assert.Equal("21.5", hub.GetHandlesSnapshots([Path]).Single().Value);

        await connector.Disconnect();
        Assert.True(await connector.Connect());
        var again = hub.RegisterHandle(Path);
        // After the reconnect, the value comes back from storage: a fresh registration starts at
        // 21.5 with status Good.
        Assert.Equal(("21.5", HandleStatus.Good), (again.ConnectorResponse!.InitialValue, again.ConnectorResponse.HandleStatus));
    }

    [Fact]
    public async Task OneStorageKeyHasOneHolderAndPathsNeedThePrefix()
    {
        var hub = TestSupport.NewHub(out _);
        var holder = new PersistentSettingsConnector();
        Assert.True(await TestSupport.Start(hub, holder, "A", "PersistentSettings://", "", ("StorageKey", "Shared")));

        // The second connector asks for shared, which differs from Shared only in case. It fails
        // to start because the key already has a holder.
        Assert.False(await TestSupport.Start(hub, new PersistentSettingsConnector(), "B", "PersistentSettings://", "", ("StorageKey", "shared")));
        Assert.False(hub.RegisterHandle("Batiment/Consigne").IsSuccessful);
        Assert.False((await holder.WriteValue("Other://Batiment/Consigne", "1")).IsSuccessFull);
    }
}

public class OvermindTests
{
    /// <summary>
    /// Subscribes to changes before the connector starts, so no notification is missed.
    /// </summary>
    private static async Task<(LightHubContext Hub, ConnectorSession Connector, Recorder<HandleSnapshot> Changes)> Start()
    {
        var hub = TestSupport.NewHub(out _);
        var changes = new Recorder<HandleSnapshot>();
        hub.HandleChanges.Subscribe(changes);
        var connector = new ConnectorSession();
        Assert.True(await TestSupport.Start(hub, connector, "Overmind", "Overmind://", ""));
        return (hub, connector, changes);
    }

    [Fact]
    public async Task ADefinedHandleTakesWrittenValuesOfItsType()
    {
        var (hub, _, changes) = await Start();
        // The query sets the name, type Integer and initial value 3, and 3 is returned as the
        // registration's initial value.
        const string path = "Overmind://Defined?Name=Compteur&Type=Integer&InitialValue=3";

        var registration = hub.RegisterHandle(path);
        Assert.Equal("3", registration.ConnectorResponse!.InitialValue);

        Assert.True((await hub.WriteValue(path, "7")).IsSuccessFull);
        Assert.Contains(changes.Items, s => s.Path == path && s.Value == "7");
        // abc does not parse as an Integer, so the write fails and the value stays 7.
        Assert.False((await hub.WriteValue(path, "abc")).IsSuccessFull);
        Assert.Equal("7", hub.GetHandlesSnapshots([path]).Single().Value);
    }

    [Fact]
    public async Task AnEvolvingIntegerAdvancesOnItsOwn()
    {
        var (hub, _, changes) = await Start();
        const string path = "Overmind://Evolving?Name=Rampe&Type=Integer&InitialValue=0&EndValue=100&Step=2&Interval=0.05";

        Assert.True(hub.RegisterHandle(path).IsSuccessful);

        // Starting at 0 with Step 2 every 0.05 s gives 0, 2, 4. Reaching 4 with no odd value in
        // between shows each tick adds exactly the step.
        await TestSupport.WaitUntil(() => changes.Items.Any(s => s.Path == path && s.Value == "4"));
        Assert.DoesNotContain(changes.Items, s => s.Path == path && s.Value is "1" or "3");
    }

    [Fact]
    public async Task AnEvolvingHandleBeatsWithItsMetronome()
    {
        var (hub, _, changes) = await Start();
        const string path = "Overmind://Evolving?Name=Pas&Type=Integer&InitialValue=0&EndValue=100&Step=1&Interval=0.1&Metronome=Tempo";

        // Tempo must exist before an evolving handle naming it can register.
        Assert.True(hub.RegisterHandle("Overmind://Metronome?Name=Tempo&Span=0.1").IsSuccessful);
        var bound = hub.RegisterHandle(path);

        Assert.True(bound.IsSuccessful, bound.Message);
        // At least three notifications for the bound path show the metronome keeps driving it.
        await TestSupport.WaitUntil(() => changes.Items.Count(s => s.Path == path) >= 3);
        // Naming a metronome that does not exist makes registration fail.
        Assert.False(hub.RegisterHandle("Overmind://Evolving?Name=Autre&Type=Integer&Metronome=Inconnu").IsSuccessful);
    }

    [Fact]
    public async Task MetronomesAndSavedPathsAreStoredInTheHubStorage()
    {
        var (hub, connector, _) = await Start();
        const string saved = "Overmind://Evolving?Name=Rampe&Type=Integer&Interval=1&Metronome=Tempo";

        await connector.AddMetronome(new Metronome { Name = "Tempo", Span = TimeSpan.FromSeconds(1) });
        await connector.SavePath(saved);
        await connector.Disconnect();
        // Both the metronome and the saved path must be reloaded from storage after this
        // disconnect and reconnect.
        Assert.True(await connector.Connect());

        Assert.Equal(["Tempo"], connector.GetMetronomes().Select(m => m.Name));
        Assert.Equal([saved], connector.Database.Paths);
        // The database lives as Overmind/database.json in the hub storage service, and the raw
        // file must mention the metronome.
        using var stored = await hub.StorageService.DownloadFileAsync("Overmind/database.json");
        Assert.Contains("Tempo", await new StreamReader(stored!).ReadToEndAsync());
        // A path of the form Name=X refers to an existing named item, here the reloaded metronome.
        Assert.True(hub.RegisterHandle("Overmind://Name=Tempo").IsSuccessful);
    }

    [Fact]
    public async Task AReferenceToAnUnknownNameIsRefused()
    {
        var (hub, _, _) = await Start();

        var registration = hub.RegisterHandle("Overmind://Name=Personne");

        Assert.False(registration.IsSuccessful);
        // The connector takes the path but reports SupportStatus Failed, so the registration
        // fails.
        Assert.Equal(SupportStatus.Failed, registration.ConnectorResponse!.SupportStatus);
    }
}
