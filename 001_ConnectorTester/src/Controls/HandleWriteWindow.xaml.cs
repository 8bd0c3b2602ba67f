/*
 * A dialog that writes one value to one path through IHubContext.WriteValue and shows both the
 * outcome and the live current value. The displayed value starts from the caller's text and is
 * then replaced by snapshots, both read from the context and pushed through the optional
 * observable, all going through ApplySnapshot. WriteAsync runs the write off the UI thread,
 * guarded by _isWriting, and the window cannot close while a write is pending.
 */
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ConnectorTester.Extensions;

namespace ConnectorTester.Controls;

/// <summary>
/// Validates a HandleValue end-to-end via IHubContext.WriteValue.
/// </summary>
public sealed partial class HandleWriteWindow : Window
{
    private readonly IHubContext _context;
    private readonly string _path;
    /// <summary>
    /// Created through SubscribeOnUI when changes is given, and disposed on Closed.
    /// </summary>
    private readonly IDisposable? _subscription;
    private bool _isWriting;
    /// <summary>
    /// Set on Closed, after which snapshots and writes are ignored.
    /// </summary>
    private bool _isClosed;

    public HandleWriteWindow(IHubContext context, string path, string currentValue, IObservable<HandleSnapshot>? changes = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        _context = context;
        _path = path;

        InitializeComponent();
        // Caps the window at the work area, because SizeToContent lets wrapped text grow it.
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        PathText.Text = path;
        CurrentValue.Text = currentValue ?? string.Empty;
        CurrentDate.Text = "Date source non disponible";
        // Runs before the input is filled, so the edit box starts from the stored value when one
        // exists.
        RefreshSnapshot();
        NewValueInput.Text = CurrentValue.Text;
        _subscription = changes?.SubscribeOnUI(ApplySnapshot);

        Loaded += (_, _) =>
        {
            NewValueInput.Focus();
            NewValueInput.SelectAll();
        };
        // Closing is cancelled while a write is running.
        Closing += (_, e) => e.Cancel = _isWriting;
        Closed += (_, _) =>
        {
            _isClosed = true;
            _subscription?.Dispose();
        };
    }

    private void ApplySnapshot(HandleSnapshot snapshot)
    {
        // Drops snapshots that arrive after close and those for any other path, matched ignoring
        // case.
        if (_isClosed || !string.Equals(snapshot.Path, _path, StringComparison.OrdinalIgnoreCase))
            return;

        CurrentValue.Text = snapshot.Value ?? string.Empty;
        CurrentStatus.Text = snapshot.Status.ToString();
        // With a change date, the label shows it in local time to the millisecond; without one, it
        // falls back to the constructor's text.
        CurrentDate.Text = snapshot.ChangeDate is { } changeDate
            ? $"Date source : {changeDate.ToLocalTime():dd/MM/yyyy HH:mm:ss.fff} (heure locale)"
            : "Date source non disponible";
    }

    private void RefreshSnapshot()
    {
        try
        {
            // A failed lookup is logged as a warning and the previous display is left unchanged.
            foreach (var snapshot in _context.GetHandlesSnapshots([_path]))
                ApplySnapshot(snapshot);
        }
        catch (Exception ex)
        {
            _context.AddStateMessage(LogMessage.Warn($"Impossible de relire le snapshot de '{_path}' : {ex.Message}", LogOrigin.Hub()));
        }
    }

    private async void WriteButton_Click(object sender, RoutedEventArgs e) => await WriteAsync();

    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter writes; a plain Enter still inserts a newline, because the input accepts
        // returns.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        // The key is marked handled even on repeats, so holding the keys neither types newlines
        // nor starts more writes.
        if (!e.IsRepeat) await WriteAsync();
    }

    private async Task WriteAsync()
    {
        if (_isWriting || _isClosed) return;
        // The text is read on the UI thread before the worker starts.
        var value = NewValueInput.Text;
        SetWriting(true);
        // Hides the previous outcome while the new write runs.
        FeedbackPanel.Visibility = Visibility.Collapsed;

        try
        {
            _context.AddStateMessage(LogMessage.Info($"Demande d’écriture pour '{_path}'.", LogOrigin.Hub()));
            WriteValueResult result = await Task.Run(() => _context.WriteValue(_path, value));
            if (result.IsSuccessFull)
            {
                ShowFeedback(true, "Écriture acceptée",
                    "Le connecteur a accepté la demande. La valeur actuelle suit les données qu’il publie.", result.Status);
                _context.AddStateMessage(LogMessage.Info($"Écriture acceptée pour '{_path}' ({result.Status}).", LogOrigin.Hub()));
            }
            else
            {
                // Falls back to a generic refusal text when the result has no exception message.
                var message = string.IsNullOrWhiteSpace(result.ExceptionMessage)
                    ? "Le connecteur n’a pas accepté cette valeur."
                    : result.ExceptionMessage;
                ShowFeedback(false, "Écriture refusée", message, result.Status);
                _context.AddStateMessage(LogMessage.Error($"Écriture refusée pour '{_path}' ({result.Status}) : {message}", LogOrigin.Hub()));
            }
            // Re-read after either outcome, because acceptance does not mean the published value
            // has changed yet.
            RefreshSnapshot();
        }
        catch (Exception ex)
        {
            // An exception is reported with the InternalError status, separately from a refusal the
            // connector returns.
            ShowFeedback(false, "Écriture impossible", ex.Message, WriteValueResultStatus.InternalError);
            _context.AddStateMessage(LogMessage.Error($"Écriture impossible pour '{_path}' : {ex.Message}", LogOrigin.Hub()));
        }
        finally
        {
            SetWriting(false);
        }
    }

    private void SetWriting(bool busy)
    {
        _isWriting = busy;
        // The Close button is disabled together with the input while busy.
        NewValueInput.IsEnabled = CloseButton.IsEnabled = WriteButton.IsEnabled = !busy;
        WriteButton.Content = busy ? "Écriture…" : "Écrire";
        WriteProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowFeedback(bool success, string title, string message, WriteValueResultStatus status)
    {
        FeedbackPanel.Background = new SolidColorBrush(success ? Color.FromRgb(235, 247, 239) : Color.FromRgb(255, 241, 239));
        var foreground = new SolidColorBrush(success ? Color.FromRgb(41, 108, 64) : Color.FromRgb(164, 48, 48));
        FeedbackTitle.Foreground = FeedbackMessage.Foreground = ResultCode.Foreground = foreground;
        FeedbackTitle.Text = title;
        FeedbackMessage.Text = message;
        ResultCode.Text = $"Résultat : {status}";
        FeedbackPanel.Visibility = Visibility.Visible;
    }
}
