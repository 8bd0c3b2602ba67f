/*
 * Describes one session's request to register a path. It carries the asking session, the
 * recognition and handle status recorded for that path, and an optional message.
 */
using GarteBex.Immersive.Hub.Sessions;

namespace GarteBex.Immersive.Hub.Handles;

public interface IHandleRegistrationAction
{
    ISession Asker { get; set; }

    /// <summary>
    /// Full qualified path (the path segment leftmost is the connector identifier [ie connectorname_cycleNumber]).
    /// </summary>
    string Path { get; set; }

    /// <summary>
    /// Statut de reconnaissance de chemin
    /// </summary>
    SupportStatus SupportStatus { get; set; }

    /// <summary>
    /// Code interne d'état
    /// </summary>
    HandleStatus HandleStatus { get; set; }

    /// <summary>
    /// Chaîne de caractère contenant une information supplémentaire relativement au dernier statut HandleStatus enregistré.
    /// </summary>
    string StatusMessage { get; set; }
}
