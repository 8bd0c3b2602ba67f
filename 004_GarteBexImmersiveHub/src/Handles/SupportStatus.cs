namespace GarteBex.Immersive.Hub.Handles;

/// <summary>
/// Etat de reconnaissance des chemins.
/// </summary>
public enum SupportStatus
{
    /// <summary>Etat de reconnaissance inconnu (valeur d'initialisation).</summary>
    Unknown = 0,

    /// <summary>New path never handled.</summary>
    New,

    /// <summary>Path under handling.</summary>
    Processing,

    /// <summary>Wrong path.</summary>
    Failed,

    /// <summary>Path recognize.</summary>
    Known
}
