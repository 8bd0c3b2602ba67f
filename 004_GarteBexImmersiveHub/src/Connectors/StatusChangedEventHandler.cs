/*
 * Delegate signature for connector status changes, with the connector as sender.
 */
namespace GarteBex.Immersive.Hub.Connectors;

public delegate void StatusChangedEventHandler(IConnector sender, StatusChangedEventArgs scea);
