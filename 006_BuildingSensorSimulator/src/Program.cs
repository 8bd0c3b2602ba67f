/*
 * Starts the simulator: one DeviceStore shared by the API and the SimulationWorker that ticks it.
 * GET api/Devices lists the devices; POST api/Scene applies an on/off scene command. A refused
 * command answers 400 and an unknown device 404, each with its message.
 */
using BuildingSensorSimulator;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<DeviceStore>();
builder.Services.AddHostedService<SimulationWorker>();

var app = builder.Build();

app.MapGet("api/Devices", (DeviceStore store) => store.ReadAll());
app.MapPost("api/Scene", (SceneRequest command, DeviceStore store) =>
{
    try { return Results.Ok(store.Apply(command)); }
    catch (ArgumentException exception) { return Results.BadRequest(exception.Message); }
    catch (KeyNotFoundException exception) { return Results.NotFound(exception.Message); }
});

app.Run();
