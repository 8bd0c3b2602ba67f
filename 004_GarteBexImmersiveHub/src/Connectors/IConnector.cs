/*
 * Contract every connector meets: identity and configuration strings, a status with change events,
 * the lifecycle calls Initialize, Connect and Disconnect, handle registration and value writing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Handles;

namespace GarteBex.Immersive.Hub.Connectors;

public interface IConnector
{
    IHubContext Context { get; set; }

    string Name { get; set; }

    string Description { get; set; }

    string Pattern { get; set; }

    string ConnectionString { get; set; }

    Status Status { get; set; }

    ConnectorDefinition? Definition { get; }

    IEnumerable<ActivitySign>? ActivitySigns { get; set; }

    string? ActivitySignsEvaluationExpression { get; set; }

    Task Initialize();
    Task<bool> Connect();
    Task<bool> Disconnect();

    IEnumerable<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle> handles);

    Task<WriteValueResult> WriteValue(string path, string value);

    event EventHandler<ConnectorStatusChangedEventArgs> StatusChanged;

    /// <summary>
    /// This default body accepts every handle. A class with its own public CanHandle(IHandle), such
    /// as ConnectorBase, supplies the interface implementation instead.
    /// </summary>
    public bool CanHandle(IHandle handle) => true;
}
