/*
 * Exercises the building sensor simulator web app in memory through WebApplicationFactory and its
 * HTTP client. The tests read the device list, post scene requests and check their answers. They
 * also wait for a simulation tick to change device 101's floor variable. SimulatorTests shares one
 * app instance across its cases through the class fixture, while the worker test builds its own
 * app with a one-second interval.
 */
using System.Net;
using System.Net.Http.Json;
using BuildingSensorSimulator;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Backend.Tests;

public class SimulatorTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;

    public SimulatorTests(WebApplicationFactory<Program> factory) => _client = factory.CreateClient();

    private async Task<Device[]> Devices() => (await _client.GetFromJsonAsync<Device[]>("api/Devices"))!;

    [Fact]
    public async Task DevicesListsTheNineDevicesWithTheirVariables()
    {
        var devices = await Devices();

        // Ids are not contiguous: 7 is absent, and two devices sit at 101 and 201.
        Assert.Equal([1, 2, 3, 4, 5, 6, 8, 101, 201], devices.Select(d => d.Id));
        Assert.Equal(["floor", "state", "door"], devices.Single(d => d.Id == 101).Variables!.Select(v => v.Name));
        Assert.Equal(["door", "obstacle"], devices.Single(d => d.Id == 201).Variables!.Select(v => v.Name));
    }

    [Fact]
    public async Task SceneSwitchesTheCorridorLightOn()
    {
        var response = await _client.PostAsJsonAsync("api/Scene", new { sceneName = "Corridor Light", action = "on" });

        var result = await response.Content.ReadFromJsonAsync<SceneResult>();
        Assert.True(result!.Success);
        // Switching the Corridor Light scene on must set device 3's value to 500.
        Assert.Equal("500", (await Devices()).Single(d => d.Id == 3).Value);
    }

    [Theory]
    [InlineData("Unknown", null, HttpStatusCode.BadRequest)]
    [InlineData("Fire Alarm", 99, HttpStatusCode.NotFound)]
    public async Task RefusedScenesAnswerWithTheirMessage(string scene, int? deviceId, HttpStatusCode expected)
    {
        var response = await _client.PostAsJsonAsync("api/Scene", new { sceneName = scene, deviceId, action = "on" });

        Assert.Equal(expected, response.StatusCode);
        Assert.NotEmpty(await response.Content.ReadFromJsonAsync<string>() ?? "");
    }
}

public class SimulationWorkerTests
{
    [Fact]
    public async Task ATickChangesTheLiftFloor()
    {
        // A one-second interval lets a tick occur well inside the ten-second default of WaitUntil.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("Simulation:IntervalSeconds", "1"));
        var client = factory.CreateClient();
        string Floor(Device[] devices) => devices.Single(d => d.Id == 101).Variables!.First(v => v.Name == "floor").Value!;

        var before = Floor((await client.GetFromJsonAsync<Device[]>("api/Devices"))!);
        var after = before;

        // WaitUntil takes a synchronous condition, so the request is awaited through Result. after
        // keeps the floor read on the last try, which is the first value that differs.
        await TestSupport.WaitUntil(() => (after = Floor(client.GetFromJsonAsync<Device[]>("api/Devices").Result!)) != before);
        Assert.InRange(int.Parse(after), 0, 10);
    }
}
