/*
 * Send and receive rates of the machine's network interfaces, summed and refreshed each second,
 * for the tester's status bar.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace ConnectorTester;

public sealed class NetSpeed : INotifyPropertyChanged
{
    /// <summary>
    /// The timer is kept in a field so it stays referenced. A zero due time runs the first Refresh
    /// at once, then once a second on a thread-pool thread, where PropertyChanged is raised too.
    /// </summary>
    private readonly Timer _timer;
    /// <summary>
    /// Null until the first successful sample, which only sets the baseline, so both strings keep
    /// their dash placeholders for that first tick.
    /// </summary>
    private (long Sent, long Received)? _last;

    public NetSpeed()
    {
        _timer = new Timer(_ => Refresh(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public string TxSpeedString { get; private set; } = "↑ -";

    public string RxSpeedString { get; private set; } = "↓ -";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Refresh()
    {
        long sent = 0, received = 0;
        try
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var statistics = networkInterface.GetIPStatistics();
                sent += statistics.BytesSent;
                received += statistics.BytesReceived;
            }
        }
        catch (NetworkInformationException)
        {
            // A failed enumeration skips the tick and keeps the old baseline, so the next
            // difference covers about two seconds of traffic.
            return;
        }

        if (_last is { } last)
        {
            TxSpeedString = "↑ " + Format(sent - last.Sent);
            RxSpeedString = "↓ " + Format(received - last.Received);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TxSpeedString)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RxSpeedString)));
        }
        _last = (sent, received);
    }

    /// <summary>
    /// The first arm also catches negative differences, shown as 0 o/s; 1536 gives 1.5 Ko/s and
    /// 3145728 gives 3.0 Mo/s.
    /// </summary>
    private static string Format(long bytesPerSecond) => bytesPerSecond switch
    {
        < 1024 => $"{Math.Max(0, bytesPerSecond)} o/s",
        < 1024 * 1024 => $"{bytesPerSecond / 1024.0:0.0} Ko/s",
        _ => $"{bytesPerSecond / (1024.0 * 1024):0.0} Mo/s"
    };
}
