/*
 * Contract for the handle registry: lookup by path, counts against a settable maximum, and queries
 * of handles by the session that registered them or the connector serving them.
 */
using System.Collections.Generic;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Sessions;

namespace GarteBex.Immersive.Hub.Handles;

public interface IHandlesManager
{
    IHandle this[string path] { get; }

    int HandleCount { get; }

    int MaxHandleCount { get; set; }

    IHubContext HubContext { get; }

    IReadOnlyList<IHandle> GetHandles();

    IEnumerable<IHandle> FindHandlesRegistredBySession(ISession session);

    IEnumerable<IHandle> FindHandlesHandledByConnector(IConnector connector);

    int GetSessionHandleCount(ISession session);

    int GetConnectorHandleCount(IConnector connector);
}
