/*
 * Tests for the hub library's contracts, each checked in isolation. They cover JSON round-trips
 * and configuration migration, attribute-built property schemas, connector status and message
 * rules, settings persistence, the observable subject, and the log gate. Tests that need a hub get
 * one from TestSupport.NewHub, so each works in its own temporary folder. They watch output by
 * subscribing a Recorder to hub.Logs before acting, because the recorder only sees values pushed
 * after it subscribes.
 */
using ConnectorTester;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Diagnostics;
using GarteBex.Immersive.Hub.Extensions;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend.Tests;

public class ConnectorDefinitionTests
{
    [Fact]
    public void PropertiesReadAsObjectOrLegacyArray_UnknownMembersKept()
    {
        // Properties can arrive in two forms: a JSON object keyed by property name, or the legacy
        // array of Key/Value pairs. Both must give the same lookup. Extra matches no declared
        // member, so it must be kept and written back.
        var modern = JsonConvert.DeserializeObject<ConnectorDefinition>("""{"Name":"c","Properties":{"A":"1"},"Extra":{"x":2}}""")!;
        var legacy = JsonConvert.DeserializeObject<ConnectorDefinition>("""{"Name":"c","Properties":[{"Key":"A","Value":"1"}]}""")!;

        Assert.Equal("1", modern.GetPropertyValue("A"));
        Assert.Equal("1", legacy.GetPropertyValue("A"));
        // Serializing the modern instance must write Properties in object form rather than the
        // legacy array. It must also emit Extra with its number intact, here x equal to 2.
        var written = JObject.Parse(JsonConvert.SerializeObject(modern));
        Assert.Equal("1", (string?)written["Properties"]!["A"]);
        Assert.Equal(2, (int)written["Extra"]!["x"]!);
    }

    /// <summary>
    /// Property values must be JSON strings. A numeric 1 is refused with a serialization error
    /// rather than turned into "1".
    /// </summary>
    [Fact]
    public void NumberPropertyValueIsRefused() =>
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<ConnectorDefinition>("""{"Properties":{"A":1}}"""));

    [Fact]
    public void FillCopiesSettingsAndBuildsFreshActivitySigns()
    {
        var sign = new ActivitySignDefinition { Name = "s", Path = "p", Type = 2 };
        var definition = new ConnectorDefinition
        {
            Name = "n", ConnectionString = "cs", Pattern = "P://", Description = " ",
            ActivitySigns = new ActivitySignCollectionDefinition { EvaluationExpression = "e", Signs = [sign] }
        };
        // The connector already has a Description. The definition's whitespace-only Description
        // must not overwrite it, so "own" survives Fill.
        var connector = new ConnectorBase { Description = "own" };

        definition.Fill(connector);
        // The sign is renamed on the connector side while the definition's sign keeps "s". This
        // shows Fill builds new sign objects instead of sharing the definition's, while still
        // copying Path.
        connector.ActivitySigns!.Single().Name = "changed";

        Assert.Equal(("n", "cs", "P://", "own", "e"), (connector.Name, connector.ConnectionString, connector.Pattern, connector.Description, connector.ActivitySignsEvaluationExpression));
        Assert.Equal("s", sign.Name);
        Assert.Equal("p", connector.ActivitySigns!.Single().Path);
    }
}

public class HubConfigurationSchemaTests
{
    [Fact]
    public void MigrateMovesLegacyDocumentToCanonicalLayout()
    {
        // Legacy layout: settings sit under HubSettings, LoopIdleTime is a plain number of
        // seconds, and Properties is a Key/Value array.
        var document = JObject.Parse("""{"HubSettings":{"LoopIdleTime":5,"Connectors":[{"Name":"c","Properties":[{"Key":"k","Value":"v"}]}]}}""");

        var migrated = HubConfigurationSchema.Migrate(document);

        // LoopIdleTime 5 becomes the TimeSpan text 00:00:05 at the path Hub:Processing:Interval.
        Assert.Equal("00:00:05", (string?)HubConfigurationSchema.Get(migrated, "Hub:Processing:Interval"));
        Assert.Equal("v", (string?)HubConfigurationSchema.Get(migrated, "Hub:Connectors")![0]!["Properties"]!["k"]);
        // Migrate returns a separate document. The legacy section is gone from the result but
        // still present in the input.
        Assert.Null(migrated["HubSettings"]);
        Assert.NotNull(document["HubSettings"]!["LoopIdleTime"]);
    }

    [Fact]
    public void CanonicalValuesWinAndPathsIgnoreCase()
    {
        // Both layouts are present. The canonical name "new" beats the legacy "old". The legacy
        // IsLoginAnimated has no canonical counterpart, so it is carried into Hub.UI as
        // LoginAnimated.
        var migrated = HubConfigurationSchema.Migrate(JObject.Parse("""{"Hub":{"Name":"new","UI":{"A":1}},"HubSettings":{"Name":"old","IsLoginAnimated":false}}"""));
        // Path segments match ignoring case, so HUB and ui reach the existing Hub and UI objects.
        // The new leaf keeps its given spelling b.
        HubConfigurationSchema.Set(migrated, "HUB:ui:b", 2);

        Assert.Equal("new", (string?)HubConfigurationSchema.Get(migrated, "hub:name"));
        // The expected text fixes member order: existing UI members first, then the migrated
        // LoginAnimated, then the newly set b.
        Assert.Equal("""{"A":1,"LoginAnimated":false,"b":2}""", HubConfigurationSchema.Get(migrated, "Hub:UI")!.ToString(Formatting.None));
    }
}

/// <summary>
/// Two properties have no Order and two have Order 1. The unordered host and Port come first, and
/// host precedes Port, so names compare ignoring case. Z precedes Address because Z sorts by its
/// DisplayName a.
/// </summary>
[ConnectorProperty("Port")]
[ConnectorProperty("host")]
[ConnectorProperty("Address", Order = 1)]
[ConnectorProperty("Z", DisplayName = "a", Order = 1)]
public class SchemaConnector : ConnectorBase;

/// <summary>
/// Keys that differ only in case count as duplicates, so GetSchema throws.
/// </summary>
[ConnectorProperty("Key")]
[ConnectorProperty("KEY")]
public class DuplicateKeyConnector : ConnectorBase;

/// <summary>
/// The ValidationPattern ( is not a valid regular expression, which GetSchema refuses when building
/// the schema.
/// </summary>
[ConnectorProperty("Key", ValidationPattern = "(")]
public class BadPatternConnector : ConnectorBase;

public class ConnectorPropertyAttributeTests
{
    [Fact]
    public void SchemaIsOrderedByOrderThenName() =>
        Assert.Equal(["host", "Port", "Z", "Address"], ConnectorPropertyAttribute.GetSchema(typeof(SchemaConnector)).Select(p => p.Key));

    [Fact]
    public void InvalidSchemasThrow()
    {
        Assert.Throws<InvalidOperationException>(() => ConnectorPropertyAttribute.GetSchema(typeof(DuplicateKeyConnector)));
        Assert.Throws<InvalidOperationException>(() => ConnectorPropertyAttribute.GetSchema(typeof(BadPatternConnector)));
        // A type that is not a connector is refused with ArgumentException rather than given an
        // empty schema.
        Assert.Throws<ArgumentException>(() => ConnectorPropertyAttribute.GetSchema(typeof(string)));
    }
}

public class HandleRegistrationPolicyTests
{
    private sealed class ByInterface : ConnectorBase, IHandleRegistrationPolicy
    {
        public bool ShouldRegisterAgain(string path) => path == "yes";
    }

    /// <summary>
    /// ByMethod does not implement IHandleRegistrationPolicy. The policy must still find its public
    /// ShouldRegisterAgain method and call it.
    /// </summary>
    private sealed class ByMethod : ConnectorBase
    {
        public bool ShouldRegisterAgain(string path) => path == "yes";
    }

    [Fact]
    public void PolicyComesFromInterfaceOrPublicMethod()
    {
        Assert.True(HandleRegistrationPolicy.ShouldRegisterAgain(new ByInterface(), "yes"));
        Assert.False(HandleRegistrationPolicy.ShouldRegisterAgain(new ByInterface(), "no"));
        Assert.True(HandleRegistrationPolicy.ShouldRegisterAgain(new ByMethod(), "yes"));
        // A plain ConnectorBase offers neither the interface nor the method, so the policy answers
        // false even for yes.
        Assert.False(HandleRegistrationPolicy.ShouldRegisterAgain(new ConnectorBase(), "yes"));
    }
}

public class ConnectorBaseTests
{
    /// <summary>
    /// Scripted lets each case choose whether OnConnect returns true, returns false or throws.
    /// </summary>
    private sealed class Scripted(Func<bool> onConnect) : ConnectorBase
    {
        public override Task<bool> OnConnect() => Task.FromResult(onConnect());
    }

    [Theory]
    [InlineData(1, Status.Connected)]
    [InlineData(0, Status.Disconnected)]
    [InlineData(-1, Status.ConnectError)]
    public async Task ConnectSetsStatusFromOnConnect(int outcome, Status expected)
    {
        // An outcome of 1 returns true, 0 returns false and -1 throws IOException. Connect must
        // turn these into Connected, Disconnected and ConnectError, and return true only for the
        // first.
        var connector = new Scripted(() => outcome < 0 ? throw new IOException("down") : outcome == 1) { Status = Status.Connecting };
        var events = new List<ConnectorStatusChangedEventArgs>();
        connector.StatusChanged += (_, e) => events.Add(e);

        Assert.Equal(outcome == 1, await connector.Connect());

        Assert.Equal(expected, connector.Status);
        // Starting from Connecting, Connect must raise exactly one StatusChanged carrying both the
        // old and the new status.
        Assert.Equal((Status.Connecting, expected), (events.Single().OldStatus, events.Single().NewStatus));
    }

    [Fact]
    public async Task DisconnectGivesDisconnected()
    {
        var connector = new Scripted(() => true);
        await connector.Connect();
        connector.AddHandlePathIfNeeded("p");

        Assert.True(await connector.Disconnect());

        Assert.Equal(Status.Disconnected, connector.Status);
        // Disconnect also drops registered handle paths, so p is no longer held.
        Assert.False(connector.HaveHandle("p"));
    }

    [Fact]
    public void StateMessagesGoToTheContextAndAreCappedAt100()
    {
        var hub = TestSupport.NewHub(out _);
        var logs = new Recorder<LogMessage>();
        hub.Logs.Subscribe(logs);
        var connector = new ConnectorBase { Name = "c", Context = hub };

        // 101 info messages plus one error make 102 entries. The list keeps the newest 100, so m0
        // and m1 drop out and m2 comes first. The hub log still receives all 102.
        for (var i = 0; i < 101; i++) connector.AddStateMessage($"m{i}");
        connector.AddErrorStateMessage("bad");

        Assert.Equal(100, connector.StateMessages!.Count);
        Assert.Equal("m2", connector.StateMessages[0].Text);
        Assert.Equal(102, logs.Items.Length);
        Assert.Equal((LogMessageType.Error, LogOriginKind.Connector, "c"), (logs.Items[^1].Severity, logs.Items[^1].Origin.Kind, logs.Items[^1].Origin.Name));
        // The hub remembers each connector's last log and returns that very instance, not a copy
        // with equal content.
        Assert.Same(logs.Items[^1], hub.TryGetLastLog(connector));

        // Adding a message while a foreach runs over StateMessages must not fail. The addition
        // still lands at the end.
        foreach (var _ in connector.StateMessages) connector.AddStateMessage("while enumerating");
        Assert.Equal("while enumerating", connector.StateMessages[^1].Text);
    }
}

public class HubSettingsTests
{
    [Fact]
    public void SerializeThenReadBack()
    {
        var hub = TestSupport.NewHub(out var folder);
        hub.HubSettings.Name = "Prod";
        hub.HubSettings.Connectors.Add(new ConnectorDefinition { Name = "c", Properties = [new Property { Key = "k", Value = "v" }] });
        hub.Save();

        // A second context opened on the same appsettings.json path must read back what Save
        // wrote.
        var loaded = new LightHubContext(Path.Combine(folder, "appsettings.json")).HubSettings;

        Assert.Equal("Prod", loaded.Name);
        Assert.Equal("v", loaded.Connectors.Single().GetPropertyValue("k"));
        // The file name comes from the hub name in lower case, Prod giving hubsettings_prod.json.
        // A blank name falls back to hubsettings.json.
        Assert.Equal("hubsettings_prod.json", HubSettings.GetHubSettingsFileName(loaded));
        Assert.Equal("hubsettings.json", HubSettings.GetHubSettingsFileName(" "));
    }
}

public class SimpleSubjectTests
{
    [Fact]
    public void FansOutUnsubscribesAndCompletes()
    {
        var subject = new SimpleSubject<int>();
        var (first, second, late) = (new Recorder<int>(), new Recorder<int>(), new Recorder<int>());
        subject.Subscribe(first);
        var subscription = subject.Subscribe(second);

        subject.OnNext(1);
        // Once its subscription is disposed, second gets neither 2 nor the completion.
        subscription.Dispose();
        subject.OnNext(2);
        subject.OnCompleted();
        subject.OnNext(3);
        // After OnCompleted, the value 3 reaches no one, and a late subscriber is completed at
        // once.
        subject.Subscribe(late);

        Assert.Equal([1, 2], first.Items);
        Assert.Equal([1], second.Items);
        Assert.True(first.Completed && !second.Completed && late.Completed);
    }
}

public class LogTests
{
    [Fact]
    public async Task DistinctGateHoldsBackRepeatsAndReminds()
    {
        var hub = TestSupport.NewHub(out _);
        var logs = new Recorder<LogMessage>();
        hub.Logs.Subscribe(logs);
        // The window is 300 ms, so each 400 ms delay lets it lapse.
        var gate = new DistinctLogGate(TimeSpan.FromMilliseconds(300));
        var connector = new ConnectorBase { Name = "c", Context = hub };
        // Returns whether the gate let the message through under the connector key "key".
        bool Log(string text) => gate.TryLogConnectorDistinct(connector, "key", LogMessage.Info(text, LogOrigin.Hub()));

        Assert.True(Log("same"));
        Assert.False(Log("same"));
        Assert.False(Log("same"));
        // The first "same" passes and the next two are held back and counted. A hub-level message
        // with the same text is not blocked by that connector entry.
        Assert.True(gate.TryLogHubDistinct(hub, LogMessage.Info("same", LogOrigin.Connector(connector))));
        var repeated = LogMessage.Info("again", LogOrigin.Hub());
        Assert.True(gate.TryLogHubDistinct(hub, repeated, hubKey: "other key"));
        Assert.False(gate.TryLogHubDistinct(hub, repeated, hubKey: "other key"));
        await Task.Delay(400);
        // After the window, the repeat passes again. The logged text gains a count of the one
        // suppressed duplicate, while the message object keeps its text.
        Assert.True(gate.TryLogHubDistinct(hub, repeated, hubKey: "other key"));
        // Two connector repeats were held back, so this pass carries a count of 2. After the next
        // lapse with nothing suppressed, the same text comes out marked as a reminder.
        Assert.True(Log("same"));
        await Task.Delay(400);
        Assert.True(Log("same"));
        Assert.True(Log("other"));

        Assert.Equal("again", repeated.Text);
        Assert.Equal(["same", "same", "again", "again (suppressed 1 duplicates)", "same (suppressed 2 duplicates)", "same (reminder)", "other"], logs.Items.Select(m => m.Text));
        // The origin follows the gate method used, not the message. The connector call logs a
        // Connector origin although it was given a Hub origin, and the hub call does the reverse.
        Assert.Equal([LogOriginKind.Connector, LogOriginKind.Hub], logs.Items.Take(2).Select(m => m.Origin.Kind));
    }

    [Fact]
    public void HubContextLogExtensionsSetTheOrigin()
    {
        var hub = TestSupport.NewHub(out _);
        var logs = new Recorder<LogMessage>();
        hub.Logs.Subscribe(logs);

        // Works although this connector has no Context. The origin takes the kind Connector and
        // the connector's name.
        hub.AddConnectorMessage(new ConnectorBase { Name = "c" }, "a", type: LogMessageType.Warning);
        hub.AddHubMessage("b");

        Assert.Equal((LogOriginKind.Connector, "c", LogMessageType.Warning), (logs.Items[0].Origin.Kind, logs.Items[0].Origin.Name, logs.Items[0].Severity));
        // AddHubMessage without a type logs with Information severity.
        Assert.Equal((LogOriginKind.Hub, LogMessageType.Information), (logs.Items[1].Origin.Kind, logs.Items[1].Severity));
    }

    [Fact]
    public async Task CallerNameFlowsWithTheAsyncContext()
    {
        LogExecutionContext.LogCallerNameReference = "outer";
        // The assignment made inside the child task must not leak back. After the awaits, the
        // outer flow still reads "outer".
        await Task.Run(() => LogExecutionContext.LogCallerNameReference = "inner");
        await Task.Yield();
        Assert.Equal("outer", LogExecutionContext.LogCallerNameReference);
    }
}
