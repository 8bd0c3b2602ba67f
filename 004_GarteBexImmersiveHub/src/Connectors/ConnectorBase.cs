/*
 * Implements IConnector for subclasses to extend through OnConnect, OnDisconnect, OnCanHandle and
 * the other virtual members. Connect and Disconnect wrap those hooks and move Status, which raises
 * StatusChanged only on a real change. State messages go into a locked list capped at 100 entries
 * and are also forwarded to the hub context. Handled paths form a plain list that Initialize and
 * OnDisconnect reset and that AddHandlePathIfNeeded grows without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;

namespace GarteBex.Immersive.Hub.Connectors;

public class ConnectorBase : IConnector, IDisposable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Lock _stateMessagesLock = new();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private List<string>? _handledPaths;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string? _stateMessage;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly List<LogMessage>? _stateMessages;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Status _status;

    public IHubContext? Context { get; set; }


    /// <summary>
    /// Callers get a copy taken under the lock, so AddStateMessage never changes a list they
    /// enumerate.
    /// </summary>
    public List<LogMessage>? StateMessages
    {
        get
        {
            using (_stateMessagesLock.EnterScope())
                return _stateMessages?.ToList();
        }
    }

    public IEnumerable<string>? HandledPaths => _handledPaths;

    public string? StateMessage
    {
        get => _stateMessage;
        set => _stateMessage = value;
    }

    public IConnectorsManager? Manager { get; set; }

    public string LogDefaultRexExp { get; set; } = "";

    public string? ActivitySignsEvaluationExpression { get; set; }

    public IEnumerable<ActivitySign>? ActivitySigns { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? ConnectionString { get; set; }

    public string? Pattern { get; set; }

    public Status Status
    {
        get => _status;
        // The setter goes through SetStatus with no reason or exception, so assigning the current
        // value raises no event.
        set => SetStatus(value);
    }

    /// <summary>
    /// Returns the first hub connector definition whose name equals Name, compared ordinally and
    /// case-sensitively. It is null when there is no context or no match.
    /// </summary>
    public ConnectorDefinition? Definition =>
        Context?.HubSettings.Connectors.FirstOrDefault(x => x.Name == Name);

    public event EventHandler<ConnectorStatusChangedEventArgs>? StatusChanged;

    protected void SetStatus(Status newStatus, string? reason = null, Exception? exception = null)
    {
        // Only a real change raises StatusChanged, and the event arguments carry both the old and
        // the new value.
        if (_status == newStatus)
            return;

        var old = _status;
        _status = newStatus;

        StatusChanged?.Invoke(this, new ConnectorStatusChangedEventArgs
        {
            OldStatus = old,
            NewStatus = newStatus,
            Reason = reason,
            Exception = exception
        });
    }

    public ConnectorBase()
    {
        Manager = null;
        // This placeholder stays until configuration sets a name, and it is also what
        // AddStateMessage records as the caller name.
        Name = "Not already defined";

        _handledPaths = [];
        _stateMessages = [];
    }

    public void AddWarningStateMessage(string text, object? data = null)
    {
        AddStateMessage(LogMessage.Warn(text, LogOrigin.Connector(this)), data);
    }

    public void AddErrorStateMessage(string text, object? data = null)
    {
        AddStateMessage(LogMessage.Error(text, LogOrigin.Connector(this)), data);
    }

    public void AddStateMessage(string text, object? data = null)
    {
        AddStateMessage(LogMessage.Info(text, LogOrigin.Connector(this)), data);
    }

    public void AddStateMessage(LogMessage message, object? data = null)
    {
        try
        {
            // Always enforce connector origin
            StateMessage = message.Text;
            // The origin is overwritten even if the caller set another one, while StateMessage
            // keeps only the latest text.
            message.Origin = LogOrigin.Connector(this);

            using (_stateMessagesLock.EnterScope())
            {
                _stateMessages?.Add(message);

                // Caps the history at 100 entries: adding the 101st drops index 0, the oldest, and
                // leaves the newest 100.
                if (_stateMessages?.Count > 100)
                    _stateMessages.RemoveAt(0);
            }

            // Caller logger reference (still useful for debug)
            LogExecutionContext.LogCallerNameReference = Name;

            // Emit globally with authoritative origin
            Context?.AddStateMessage(message, data);
        }
        finally
        {
            // The finally block clears the caller name even when the hub call throws, so the name
            // does not linger past this call.
            LogExecutionContext.LogCallerNameReference = null;
        }
    }
    
    /// <summary>
    /// Only a Connected connector handles anything; after that check, OnCanHandle applies the
    /// subclass rule.
    /// </summary>
    public bool CanHandle(IHandle handle) =>
        Status == Status.Connected && OnCanHandle(handle);

    public virtual Task Initialize()
    {
        // Resets the handled paths on a thread-pool task, so await it before relying on the list
        // being empty.
        return Task.Run(() => { _handledPaths = []; });
    }

    /// <summary>
    /// A handle qualifies when its path contains Pattern as an ordinal substring, so pattern
    /// "Line1" matches "Plant/Line1/Speed". A null Pattern matches nothing.
    /// </summary>
    public virtual bool OnCanHandle(IHandle handle) =>
        Pattern is not null && handle.Path.Contains(Pattern);

    public bool HaveHandle(string path)
    {
        // string.Compare without options compares culture-sensitively and case-sensitively.
        return _handledPaths is not null && _handledPaths.Any(p => string.Compare(p, path) == 0);
    }

    public bool AddHandlePathIfNeeded(string path)
    {
        if (HaveHandle(path))
            return false;

        // Returns true only when the path was new and got added; a duplicate leaves the list
        // unchanged and returns false.
        _handledPaths?.Add(path);
        return true;
    }

    public virtual async Task<bool> OnConnect() => await Task.FromResult(false);

    public async Task<bool> Connect()
    {
        try
        {
            // Exceptions from OnConnect are logged and turned into ConnectError with a false
            // result, never rethrown. A false return from OnConnect gives Disconnected.
            var connexionSuccess = await OnConnect();
            Status = connexionSuccess ? Status.Connected : Status.Disconnected;
            return connexionSuccess;
        }
        catch (Exception ex)
        {
            AddErrorStateMessage($"Error during connection : {ex}", ex);
            Status = Status.ConnectError;
        }

        return false;
    }

    public async Task<bool> Disconnect()
    {
        try
        {
            // Status becomes Disconnected before OnDisconnect runs. If the hook throws, Status
            // moves again to DisconnectedWithCommunicationError, and the exception is logged and
            // rethrown.
            Status = Status.Disconnected;

            await OnDisconnect();

            return true;
        }
        catch (Exception e)
        {
            Status = Status.DisconnectedWithCommunicationError;
            AddErrorStateMessage($"Error during disconnection : " + e.Message, e);
            throw;
        }
    }


    /// <summary>
    /// The default hook forgets every handled path, so HaveHandle reports none until paths are
    /// added again.
    /// </summary>
    public virtual async Task<bool> OnDisconnect()
    {
        _handledPaths?.Clear();
        return await Task.FromResult(true);
    }

    public virtual HandleSnapshot? GetHandle(string path, DateTime? date = null) => null;

    public virtual IEnumerable<HandleRegistrationResponse> HandleHandles(IEnumerable<IHandle> handles) => [];

    public virtual Task<WriteValueResult> WriteValue(string path, string value) => Task.FromResult(WriteValueResult.Default);


    private bool _disposed;

    public virtual void Dispose()
    {
        // Repeated calls do nothing; the base only marks itself disposed.
        if (_disposed) return;

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
