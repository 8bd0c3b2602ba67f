/*
 * State of one handle at a moment: its path, value, status, change and request dates, a status
 * message and its failures.
 */
namespace GarteBex.Immersive.Hub.Handles;

public readonly record struct HandleSnapshot(
    string Path,
    string? Value,
    HandleStatus Status,
    DateTime? ChangeDate,
    DateTime? HandledDate,
    string? StatusMessage,
    HandleFailure[]? Failures = null);
