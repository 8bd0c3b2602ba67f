/*
 * Keeps an editable list of preload paths mirrored into the hub settings and registers them as
 * handles through the test hub. The list is rebuilt whenever HubContext changes, and each add or
 * remove writes the whole list back to HubSettings.PreloadPaths. Every registration, single or
 * batch, goes through the static ApplyPath, which logs the outcome and, on failure, the
 * connector's response details. A batch registers the paths one at a time on worker threads,
 * guarded by _isApplying, while the panels are disabled and a progress bar counts finished paths.
 */
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Handles;
using GarteBex.Immersive.Hub.Logs;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;

using System.Windows.Controls;


namespace ConnectorTester.Controls;

public partial class HandlesControl : UserControl
{
    /// <summary>
    /// True while ApplyAllAsync runs; it blocks a second batch and keeps the Apply all button
    /// disabled.
    /// </summary>
    private bool _isApplying;
    private static readonly JsonSerializerOptions JsonSerializerOptions = new() { WriteIndented = true };

    public static readonly DependencyProperty HubContextProperty =
        DependencyProperty.Register(
            nameof(HubContext),
            typeof(IHubContext),
            typeof(HandlesControl),
            new PropertyMetadata(null, OnHubContextChanged));

    public IHubContext? HubContext
    {
        get => (IHubContext?)GetValue(HubContextProperty);
        set => SetValue(HubContextProperty, value);
    }

    /// <summary>
    /// The XAML binds to this one instance by element name, so it is cleared and refilled rather
    /// than replaced.
    /// </summary>
    public ObservableCollection<PathItem> Items { get; } = new();

    public HandlesControl()
    {
        InitializeComponent();
        // Keeps the Apply all button in step with the item count, for example disabling it after
        // the last row is removed.
        Items.CollectionChanged += (_, _) => UpdateApplyAllAvailability();
    }

    private static void OnHubContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (HandlesControl)d;
        control.ReloadFromContext();
        control.UpdateApplyAllAvailability();
    }

    private void ReloadFromContext()
    {
        // Clearing first means a context without settings or paths leaves an empty list rather
        // than the previous paths.
        Items.Clear();

        var paths = HubContext?.HubSettings?.PreloadPaths;
        if (paths == null) return;

        // Blank entries are skipped, but duplicates coming from settings are kept, unlike manual
        // adds.
        foreach (var p in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            Items.Add(new PathItem { Path = p });
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so that " a/b " and "a/b" count as the same path.
        var val = TxtNewPath.Text?.Trim();
        if (string.IsNullOrWhiteSpace(val)) return;

        // éviter doublon
        var exists = Items.Any(x => string.Equals(x.Path, val, StringComparison.OrdinalIgnoreCase));
        // The comparison ignores case, so "A/B" is refused when "a/b" is already listed.
        if (exists)
        {
            MessageBox.Show("Ce path existe déjà.", "PreloadPaths", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Items.Add(new PathItem { Path = val });

        if (HubContext?.HubSettings != null)
        {
            // Writes a fresh copy of the whole list, so the settings match the visible order.
            HubContext.HubSettings.PreloadPaths = Items.Select(x => x.Path).ToList();
        }

        TxtNewPath.Clear();
        TxtNewPath.Focus();
    }

    private void BtnRemoveRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is PathItem item)
        {
            Items.Remove(item);
        }
        if (HubContext?.HubSettings != null)
        {
            HubContext.HubSettings.PreloadPaths = Items.Select(x => x.Path).ToList();
        }
    }

    private void BtnApplyRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not PathItem item) return;
        try
        {
            // This is logged before ApplyPath checks the hub type, so a hub that is not a
            // LightHubContext still records the attempt and then reaches the error dialog.
            HubContext?.AddStateMessage(LogMessage.Info($"Testing handle: {item.Path}", LogOrigin.Hub()));
            ApplyPath(item.Path);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de l'application du path:\r\n{ex.Message}", "Handles", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private HandleRegistrationResult ApplyPath(string path)
    {
        // Registration needs the concrete LightHubContext, so any other context, or null, throws
        // here.
        if (HubContext is not LightHubContext testHub)
            throw new InvalidOperationException("Le Hub de test n’est pas disponible.");

        return ApplyPath(testHub, path);
    }

    /// <summary>
    /// It reads only its arguments, which lets ApplyAllAsync run it on a worker thread with a
    /// captured hub.
    /// </summary>
    private static HandleRegistrationResult ApplyPath(LightHubContext testHub, string path)
    {
        var result = testHub.RegisterHandle(path);
        var message = result.Message;

        // On failure, the connector's code and statuses are appended when a response exists.
        if (!result.IsSuccessful)
        {
            var response = result.ConnectorResponse;
            if (response is not null)
                message = $"{message} (code: {response.Code}, support: {response.SupportStatus}, status: {response.HandleStatus})";
        }

        testHub.AddStateMessage(result.IsSuccessful
            ? LogMessage.Info(message, LogOrigin.Hub())
            : LogMessage.Warn(message, LogOrigin.Hub()));
        return result;
    }

    /// <summary>
    /// Enabled only with a LightHubContext, at least one item and no batch running.
    /// </summary>
    private void UpdateApplyAllAvailability() =>
        ApplyAllButton.IsEnabled = !_isApplying && HubContext is LightHubContext && Items.Count > 0;

    private async void BtnApplyAll_Click(object sender, RoutedEventArgs e) => await ApplyAllAsync();

    private async Task ApplyAllAsync()
    {
        if (_isApplying
            || HubContext is not LightHubContext testHub)
            return;

        // The paths are copied to a fixed array before the loop starts.
        var paths = Items.Select(item => item.Path).ToArray();
        if (paths.Length == 0) return;

        _isApplying = true;
        UpdateApplyAllAvailability();
        AddPathPanel.IsEnabled = PathsPanel.IsEnabled = false;
        BatchProgress.Maximum = paths.Length;
        BatchProgress.Value = 0;
        BatchProgress.Visibility = Visibility.Visible;

        int succeeded = 0, failed = 0;
        try
        {
            foreach (var path in paths)
            {
                // The label counts from 1: with 3 paths and one done, it reads "Activation 2 /
                // 3…".
                BatchStatus.Text = $"Activation {succeeded + failed + 1} / {paths.Length}…";
                // Each registration is awaited before the next, so the paths go in list order and
                // the UI stays responsive.
                try { if ((await Task.Run(() => ApplyPath(testHub, path))).IsSuccessful) succeeded++; else failed++; }
                catch (Exception ex)
                {
                    // An exception counts as a failure and is logged, and the loop moves on to the
                    // next path.
                    failed++;
                    testHub.AddStateMessage(LogMessage.Error($"Activation impossible pour '{path}' : {ex.Message}", LogOrigin.Hub()));
                }
                BatchProgress.Value = succeeded + failed;
            }
            // For example, 5 paths with 1 failure give "4 / 5 handles activés · 1 erreur(s).", a
            // log hint and a warning.
            var summary = $"{succeeded} / {paths.Length} handles activés · {failed} erreur(s).";
            BatchStatus.Text = failed == 0 ? summary : $"{summary} Consultez les logs.";
            testHub.AddStateMessage(failed == 0
                ? LogMessage.Info(summary, LogOrigin.Hub())
                : LogMessage.Warn(summary, LogOrigin.Hub()));
        }
        finally
        {
            // Restored in finally so an exception cannot leave the panels disabled; BatchStatus
            // keeps the summary.
            _isApplying = false;
            AddPathPanel.IsEnabled = PathsPanel.IsEnabled = true;
            BatchProgress.Visibility = Visibility.Collapsed;
            UpdateApplyAllAvailability();
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        // Trims the paths, drops blanks and removes duplicates that differ only in case, keeping
        // the first spelling.
        var json = JsonSerializer.Serialize(new { PreloadPaths = Items.Select(x => x.Path?.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() }, JsonSerializerOptions);
        Clipboard.SetText(json);
        MessageBox.Show("JSON PreloadPaths copié dans le presse‑papiers.", "PreloadPaths", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
