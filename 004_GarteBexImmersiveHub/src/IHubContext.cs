/*
 * Central hub access point. It exposes the connector, handle and session managers, storage,
 * settings, real-time publishing and overall status. It also provides the operations others call
 * into: registering sessions for handle changes, reading snapshots, writing values, reporting
 * state messages and fetching the last log of a connector or session.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.IO;
using GarteBex.Immersive.Hub.Logs;
using GarteBex.Immersive.Hub.Realtime;
using GarteBex.Immersive.Hub.Sessions;

namespace GarteBex.Immersive.Hub;

/// <summary>
/// DisconnectedWithError is kept separate from a plain Disconnected.
/// </summary>
public enum HubStatus
{
    Disconnected,
    Connecting,
    Connected,
    DisconnectedWithError
}

public interface IHubContext
{
    LogMessage TryGetLastLog(IConnector c);
    LogMessage TryGetLastLog(ISession s);

    IRealtimeEventPublisher RealtimeEventPublisher { get; }

    HubStatus Status { get; }

    IStorageService StorageService { get; }

    HubSettings HubSettings { get; }

    IConnectorsManager ConnectorsManager { get; }

    IHandlesManager HandlesManager { get; }

    ISessionsManager SessionsManager { get; }

    void AddStateMessage(LogMessage message, object data = null);

    void NotifyHandleChanged(HandleSnapshot handle);

    Task<WriteValueResult> WriteValue(string path, string value);

    IEnumerable<HandleSnapshot> GetHandlesSnapshots(IEnumerable<string> paths);

    void RegisterForChange(ISession session, IEnumerable<HandleRegistrationRequest> handleRequests);
}
