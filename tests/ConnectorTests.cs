/*
 * Integration tests that drive two connectors through the tester's LightHubContext: the building
 * sensor connector against the simulator hosted in memory by WebApplicationFactory, and the MQTT
 * connector against an MQTTnet broker on a loopback port. Each test starts a hub and a connector
 * through the TestSupport helpers, records HandleChanges with a Recorder, registers paths, then
 * checks registration responses, recorded changes, kept snapshots and write results. Outcomes that
 * arrive asynchronously are awaited with TestSupport.WaitUntil rather than fixed delays.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BuildingSensorSimulator;
using ConnectorTester;
using GarteBex.Immersive.Hub.Handles;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using PelneLia.Hub.Connectors.ConnectorToBuildingSensorSimulator;
using MqttConnector = GarteBex.Immersive.Hub.Connectors.MQTT.Connector;

namespace Backend.Tests;

public class BuildingSensorConnectorTests
{
    /// <summary>
    /// The base address names a local port, but HandlerFactory is the test server's CreateHandler,
    /// whose handler delivers requests to the in-memory simulator; polling is set to one second.
    /// </summary>
    private static async Task<(LightHubContext Hub, BuildingSensorSimulatorConnector Connector, Recorder<HandleSnapshot> Changes)> Start(WebApplicationFactory<Program> simulator)
    {
        var hub = TestSupport.NewHub(out _);
        var changes = new Recorder<HandleSnapshot>();
        hub.HandleChanges.Subscribe(changes);
        var connector = new BuildingSensorSimulatorConnector { HandlerFactory = simulator.Server.CreateHandler };
        Assert.True(await TestSupport.Start(hub, connector, "BuildingSensor", "BuildingSensor://", "http://localhost:5064/", ("PollIntervalSeconds", "1")));
        return (hub, connector, changes);
    }

    [Fact]
    public async Task ReadingsRegisterAndCollectionsArriveAsChanges()
    {
        using var simulator = new WebApplicationFactory<Program>();
        var (hub, connector, changes) = await Start(simulator);

        // Device 3 registers with 300 and Good as its first reading, the variable path 101/floor
        // registers too, and the unknown device 999 is refused.
        var light = hub.RegisterHandle("BuildingSensor://3");
        var floor = hub.RegisterHandle("BuildingSensor://101/floor");
        Assert.Equal(("300", HandleStatus.Good), (light.ConnectorResponse!.InitialValue, light.ConnectorResponse.HandleStatus));
        Assert.True(floor.IsSuccessful);
        Assert.False(hub.RegisterHandle("BuildingSensor://999").IsSuccessful);

        // The store is the simulator's singleton, so Tick changes what the connector reads;
        // RefreshNowAsync polls at once instead of waiting for the next interval.
        simulator.Services.GetRequiredService<DeviceStore>().Tick();
        await connector.RefreshNowAsync();

        Assert.Contains(changes.Items, s => s.Path == "BuildingSensor://101/floor" && s.Value != floor.ConnectorResponse!.InitialValue);
    }

    [Fact]
    public async Task OnlyLightAndSmokeValuesAreWritable()
    {
        using var simulator = new WebApplicationFactory<Program>();
        var (hub, _, _) = await Start(simulator);
        hub.RegisterHandle("BuildingSensor://3");
        hub.RegisterHandle("BuildingSensor://101/floor");

        // Switching device 3 on shows as 500 in the hub's kept handle, while an unrecognized
        // command and a write to the floor variable are both refused.
        Assert.True((await hub.WriteValue("BuildingSensor://3", "on")).IsSuccessFull);
        Assert.Equal("500", hub.GetHandlesSnapshots(["BuildingSensor://3"]).Single().Value);
        Assert.False((await hub.WriteValue("BuildingSensor://3", "maybe")).IsSuccessFull);
        Assert.False((await hub.WriteValue("BuildingSensor://101/floor", "1")).IsSuccessFull);
    }

    [Fact]
    public async Task HandlesBecomeUnreachableWithTheirLastValueWhenTheServiceStops()
    {
        // Not in a using block, because the test disposes the simulator itself midway to stop the
        // service.
        var simulator = new WebApplicationFactory<Program>();
        var (hub, _, _) = await Start(simulator);
        hub.RegisterHandle("BuildingSensor://3");

        simulator.Dispose();

        await TestSupport.WaitUntil(() => hub.GetHandlesSnapshots(["BuildingSensor://3"]).Single().Status == HandleStatus.Unreachable);
        // Going Unreachable keeps the last value read rather than clearing it.
        Assert.Equal("300", hub.GetHandlesSnapshots(["BuildingSensor://3"]).Single().Value);
    }
}

public sealed class MqttConnectorTests : IAsyncLifetime
{
    private const string Path = "Mqtt://grs/room1/temp";
    private readonly int _port;
    private readonly MqttServer _broker;
    private readonly List<MqttApplicationMessage> _received = [];

    public MqttConnectorTests()
    {
        // Binding port 0 lets the system pick a free loopback port; the listener is stopped so the
        // broker can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(_port).Build());
        // Records every message the broker receives, under a lock because the handler may run on
        // several broker threads.
        _broker.InterceptingPublishAsync += e => { lock (_received) _received.Add(e.ApplicationMessage); return Task.CompletedTask; };
    }

    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own broker, started before it
    /// and stopped after it.
    /// </summary>
    public Task InitializeAsync() => _broker.StartAsync();

    public async Task DisposeAsync()
    {
        await _broker.StopAsync();
        _broker.Dispose();
    }

    private async Task<(LightHubContext Hub, Recorder<HandleSnapshot> Changes)> Start(bool writeEnabled)
    {
        var hub = TestSupport.NewHub(out _);
        var changes = new Recorder<HandleSnapshot>();
        hub.HandleChanges.Subscribe(changes);
        Assert.True(await TestSupport.Start(hub, new MqttConnector(), "MQTT", "Mqtt://", $"mqtt://127.0.0.1:{_port}",
            ("WriteEnabled", writeEnabled.ToString()), ("ReconnectDelaySeconds", "60")));
        return (hub, changes);
    }

    /// <summary>
    /// Injects the message into the broker under the sender client id device, so the connector
    /// receives it like any published message.
    /// </summary>
    private Task Publish(string topic, string payload) =>
        _broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build()) { SenderClientId = "device" });

    [Fact]
    public async Task EnvelopesGiveGoodValuesAndInvalidDataKeepsTheLastOne()
    {
        var (hub, changes) = await Start(writeEnabled: false);
        Assert.True(hub.RegisterHandle(Path).IsSuccessful);

        // An envelope with Value and Timestamp yields Good 21.5; one flagged Invaliddata gives
        // SpecificError, while the last recorded change still carries 21.5.
        await Publish("grs/room1/temp", $$"""{"Value":21.5,"Timestamp":"{{DateTime.UtcNow:O}}"}""");
        await TestSupport.WaitUntil(() => changes.Items.Any(s => s.Path == Path && s.Value == "21.5" && s.Status == HandleStatus.Good));
        await Publish("grs/room1/temp", """{"Value":99,"Invaliddata":true}""");
        await TestSupport.WaitUntil(() => changes.Items.Any(s => s.Status == HandleStatus.SpecificError));

        Assert.Equal("21.5", changes.Items.Last().Value);
        Assert.False((await hub.WriteValue(Path, "22")).IsSuccessFull);
    }

    [Fact]
    public async Task WritesArePublishedOnTheSetOrGivenTopic()
    {
        var (hub, _) = await Start(writeEnabled: true);
        hub.RegisterHandle(Path);

        // Without a WriteTopic query the write goes to the handle's topic plus /set; the query
        // names the topic instead. Both arrive in that order with QoS AtLeastOnce.
        Assert.True((await hub.WriteValue(Path, "22")).IsSuccessFull);
        Assert.True((await hub.WriteValue(Path + "?WriteTopic=grs/room1/consigne", "23")).IsSuccessFull);

        await TestSupport.WaitUntil(() => _received.Count(m => m.Topic.StartsWith("grs/room1/")) == 2);
        Assert.Equal([("grs/room1/temp/set", "22"), ("grs/room1/consigne", "23")], _received.Select(m => (m.Topic, Encoding.UTF8.GetString(m.Payload))));
        Assert.All(_received, m => Assert.Equal(MqttQualityOfServiceLevel.AtLeastOnce, m.QualityOfServiceLevel));
    }

    [Fact]
    public async Task HandlesBecomeUnreachableWhenTheBrokerStops()
    {
        var (hub, _) = await Start(writeEnabled: false);
        hub.RegisterHandle(Path);
        await Publish("grs/room1/temp", """{"Value":20}""");
        await TestSupport.WaitUntil(() => hub.GetHandlesSnapshots([Path]).Single().Status == HandleStatus.Good);

        // With the broker stopped, the kept handle turns Unreachable and still holds 20.
        await _broker.StopAsync();

        await TestSupport.WaitUntil(() => hub.GetHandlesSnapshots([Path]).Single() is { Status: HandleStatus.Unreachable, Value: "20" });
    }
}
