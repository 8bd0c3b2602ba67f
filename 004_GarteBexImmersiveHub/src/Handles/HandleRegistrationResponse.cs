/*
 * A connector's answer to one handle registration: whether it succeeded or had been made before,
 * the support and handle statuses, the first value and snapshot, messages and a result code.
 * FromHandle starts from the handle's current value and statuses.
 */
namespace GarteBex.Immersive.Hub.Handles;

public class HandleRegistrationResponse
{
    public bool IsRegistrationSucceeded { get; set; }

    public bool HaveBeenAlreadyRegistredBefore { get; set; }

    public SupportStatus SupportStatus { get; set; }

    public HandleStatus HandleStatus { get; set; }

    public string? InitialValue { get; set; }

    public HandleSnapshot? InitialSnapshot { get; set; }

    public string? StatusMessage { get; set; }

    public string? Message { get; set; }

    public int Code { get; set; }

    public static HandleRegistrationResponse FromHandle(IHandle handle, bool isRegistrationSucceeded)
    {
        ArgumentNullException.ThrowIfNull(handle);
        return new HandleRegistrationResponse
        {
            IsRegistrationSucceeded = isRegistrationSucceeded,
            SupportStatus = handle.SupportStatus,
            HandleStatus = handle.Status,
            InitialValue = handle.Value,
            StatusMessage = handle.StatusMessage,
        };
    }

    /// <summary>
    /// Copies InitialSnapshot onto the handle; returns false, leaving the handle as it is, when
    /// there is no snapshot.
    /// </summary>
    public bool TryApplyInitialSnapshot(IHandle handle)
    {
        if (InitialSnapshot is not { } snapshot) return false;
        handle.Value = snapshot.Value!;
        handle.Status = snapshot.Status;
        handle.ChangeDate = snapshot.ChangeDate;
        handle.HandledDate = snapshot.HandledDate;
        handle.StatusMessage = snapshot.StatusMessage!;
        handle.Failures = snapshot.Failures!;
        handle.SupportStatus = SupportStatus;
        return true;
    }
}
