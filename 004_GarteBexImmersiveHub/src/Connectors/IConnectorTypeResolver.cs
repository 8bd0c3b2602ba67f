/*
 * Contract for turning a ConnectorDefinition into the concrete connector type, returned through a
 * task.
 */
using System.Threading.Tasks;
using GarteBex.Immersive.Hub.Configuration;

namespace GarteBex.Immersive.Hub.Connectors;

public interface IConnectorTypeResolver
{
    /// <summary>
    /// Resolves the concrete connector type for one connector definition.
    /// </summary>
    Task<System.Type> ResolveAsync(ConnectorDefinition definition);
}
