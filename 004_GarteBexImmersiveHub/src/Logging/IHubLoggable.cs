/*
 * Requires a hub component to expose an ILoggerFactory, the Microsoft.Extensions.Logging type that
 * creates ILogger instances.
 */
using Microsoft.Extensions.Logging;

namespace GarteBex.Immersive.Hub.Logging
{
    /// <summary>
    ///     Abstraction that defines the client-different parts necessary
    ///     to implement working logging.
    /// </summary>
    public interface IHubLoggable
    {
        ILoggerFactory LoggerFactory { get; }
    }
}
