/*
 * Runs DeviceStore.Tick once per configured interval until the host stops.
 */
namespace BuildingSensorSimulator;

public sealed class SimulationWorker(DeviceStore store, IConfiguration configuration) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var seconds = configuration.GetValue("Simulation:IntervalSeconds", 2);
        // The interval defaults to 2 seconds. Values outside 1–60 throw before the timer starts.
        if (seconds is < 1 or > 60) throw new InvalidOperationException("Simulation:IntervalSeconds doit être compris entre 1 et 60.");
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(seconds));
        // The first tick comes only after one full interval. Cancellation on shutdown ends the
        // loop without an error.
        try { while (await timer.WaitForNextTickAsync(stoppingToken)) store.Tick(); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
