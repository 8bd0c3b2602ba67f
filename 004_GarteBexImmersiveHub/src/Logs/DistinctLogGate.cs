/*
 * Holds back repeated log texts per context key. A first text, or a text that differs from the
 * last one emitted for that key, is emitted at once. The same text again within the reminder
 * interval is only counted. Once the interval has passed, the same text is emitted again as a
 * reminder carrying the number of repeats held back since the last emission, and the count
 * restarts.
 */
namespace GarteBex.Immersive.Hub.Logs;

public sealed class DistinctLogGate(TimeSpan? reminderInterval = null)
{
    private readonly TimeSpan _reminderInterval = reminderInterval ?? TimeSpan.FromMinutes(5);
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Lock _sync = new();

    /// <summary>
    /// Returns true when the message was emitted through emit(heldBackCount, isReminder), false
    /// when it was held back.
    /// </summary>
    public bool TryLog(string contextKey, LogMessage message, object? data, Action<int, bool> emit)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(emit);
        var now = DateTime.UtcNow;
        int heldBack;
        bool isReminder;
        using (_sync.EnterScope())
        {
            if (_entries.TryGetValue(contextKey, out var entry) && entry.Text == message.Text)
            {
                if (now - entry.EmittedUtc < _reminderInterval)
                {
                    entry.HeldBack++;
                    return false;
                }
                heldBack = entry.HeldBack;
                isReminder = true;
            }
            else
            {
                heldBack = 0;
                isReminder = false;
            }
            _entries[contextKey] = new Entry { Text = message.Text, EmittedUtc = now };
        }
        emit(heldBack, isReminder);
        return true;
    }

    private sealed class Entry
    {
        public string? Text { get; init; }
        public DateTime EmittedUtc { get; init; }
        public int HeldBack { get; set; }
    }
}
