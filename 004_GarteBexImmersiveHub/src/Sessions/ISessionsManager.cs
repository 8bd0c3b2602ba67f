using System.Collections.Generic;

namespace GarteBex.Immersive.Hub.Sessions
{
    /// <summary>
    ///     Abstraction that defines the interactions that a page or another sessions manager can
    ///     perform with the Sessions Manager.
    /// </summary>
    public interface ISessionsManager
    {
        /// <summary>
        ///     The current amount of sessions currently managed by this Sessions Manager.
        /// </summary>
        int SessionCount { get; }

        /// <summary>
        ///     Returns a session by identifier.
        /// </summary>
        ISession this[string sessionIdentifier] { get; }

        /// <summary>
        ///     Returns the currently-active HubContext.
        /// </summary>
        IHubContext HubContext { get; }

        /// <summary>
        ///     Returns a new session with the given name.
        /// </summary>
        ISession CreateSession(string name = null);

        /// <summary>
        ///     Returns all sessions which have the given name.
        /// </summary>
        IReadOnlyList<ISession> GetSessions(string name = null);
    }
}
