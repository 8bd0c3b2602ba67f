namespace GarteBex.Immersive.Hub.Handles;

/// <summary>
/// Contient les codes possibles d'états d'une IHandleSnapshot
/// </summary>
public enum HandleStatus
{
    /// <summary>L'opération n'a jamais été démarrée</summary>
    Unhandled,

    /// <summary>Le connecteur gérant la valeur a été déconnecté.</summary>
    UnpluggedConnector,

    /// <summary>Aucun connecteur ne gère la valeur.</summary>
    NoConnectorFound,

    /// <summary>La valeur ne peut pas être récupérée</summary>
    Unreachable,

    /// <summary>Le connecteur gérant la valeur ne suit pas les codes d'erreurs courants.</summary>
    SpecificError,

    /// <summary>L'opération s'est déroulée sans erreurs.</summary>
    Good
}
