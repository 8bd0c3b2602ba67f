/*
 * Declares connector lookup by name, a count, and a list optionally filtered by type. It also
 * declares the delegate signature for handle value change events sent by a connector.
 */
using System;
using System.Collections.Generic;

namespace GarteBex.Immersive.Hub.Connectors;

public delegate void HandleValueChangedEventHandler(IConnector sender, HandleValueChangeDetectedEventArgs hvcdea);

public interface IConnectorsManager
{
    IConnector this[string connectorName] { get; }

    int ConnectorCount { get; }

    IReadOnlyList<IConnector> GetConnectors(Type connectorType = null);

    IHubContext HubContext { get; }
}
