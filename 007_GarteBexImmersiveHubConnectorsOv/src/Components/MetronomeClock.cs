/*
 * Anchors a metronome, when it is constructed, to a monotonic timestamp and a UTC date from the
 * same TimeProvider. Interval indexes come from elapsed monotonic time, and due dates from the UTC
 * origin.
 */
using System;
using System.Globalization;

namespace GarteBex.Immersive.Hub.Connectors.Overmind.Components;

internal sealed class MetronomeClock(Metronome definition, TimeProvider time)
{
    private readonly long _originTimestamp = time.GetTimestamp();
    public string Name { get; } = definition.Name;
    public TimeSpan Span { get; private set; } = definition.Span;
    public DateTime OriginUtc { get; } = time.GetUtcNow().UtcDateTime;

    public void UpdateSpan(TimeSpan span) => Span = span;

    public void ValidateInterval(TimeSpan interval)
    {
        // With a 1 s span, an interval of 3 s passes, while 2.5 s or zero throws.
        if (interval <= TimeSpan.Zero || interval.Ticks % Span.Ticks != 0)
            throw new FormatException($"Interval={interval.ToString("c", CultureInfo.InvariantCulture)} doit être un multiple entier positif de la période {Span.ToString("c", CultureInfo.InvariantCulture)} du métronome '{Name}'.");
    }

    /// <summary>
    /// Integer division rounds down, so 7.5 s elapsed with a 3 s interval gives index 2.
    /// </summary>
    public long GetIntervalIndex(TimeSpan interval, long timestamp) =>
        time.GetElapsedTime(_originTimestamp, timestamp).Ticks / interval.Ticks;

    public DateTime GetDueDate(TimeSpan interval, long index) =>
        OriginUtc.AddTicks(checked(interval.Ticks * index));
}
