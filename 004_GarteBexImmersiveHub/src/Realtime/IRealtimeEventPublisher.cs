/*
 * Pushes hub output to real-time clients: log lines, operational events, heartbeats and batched
 * handle changes. Every call takes an optional group name, null by default, and a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarteBex.Immersive.Hub.Realtime;

public interface IRealtimeEventPublisher
{
    /// <summary>Publishes one log line.</summary>
    Task PublishLogAsync(LogPushed log, string groupName = null, CancellationToken ct = default);

    /// <summary>Publishes one Hub operational event.</summary>
    Task PublishHubEventAsync(HubEvent evt, string groupName = null, CancellationToken ct = default);

    /// <summary>Publishes one Hub heartbeat.</summary>
    Task PublishHeartbeatAsync(Heartbeat hb, string groupName = null, CancellationToken ct = default);

    /// <summary>Publishes a batch of handle state changes.</summary>
    Task PublishHandlesBatchAsync(HandleBatch batch, string groupName = null, CancellationToken ct = default);
}
