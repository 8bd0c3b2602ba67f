/*
 * Shows the hub context's log messages in a read-only grid and copies or exports them as
 * tab-separated text. The subscription is made on Loaded and appends each message to Logs; it is
 * disposed on Unloaded. HubContext must be set before Loaded, because the property has no change
 * callback. Right-click selects the row under the pointer so the context menu acts on it. Copy and
 * export both go through FormatLogs: a header line, then one line per message, with fields quoted
 * when they contain tabs, line breaks or quotes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Logs;
using ConnectorTester.Extensions;
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

namespace ConnectorTester.Controls;

public partial class LogsControl : UserControl
{
    /// <summary>
    /// Holds the current subscription so Unsubscribe can dispose it. It is null when no
    /// subscription is held.
    /// </summary>
    private IDisposable? _subscription;

    public static readonly DependencyProperty HubContextProperty =
        DependencyProperty.Register(
            nameof(HubContext),
            typeof(LightHubContext),
            typeof(LogsControl),
            new PropertyMetadata(null));

    public LightHubContext? HubContext
    {
        get => (LightHubContext?)GetValue(HubContextProperty);
        set => SetValue(HubContextProperty, value);
    }

    /// <summary>
    /// The constructor sets this as the grid's ItemsSource. Messages are appended, so the grid
    /// keeps arrival order.
    /// </summary>
    public ObservableCollection<LogMessage> Logs { get; } = new();

    public LogsControl()
    {
        InitializeComponent();
        LogsGrid.ItemsSource = Logs;

        // S’abonne quand le contrôle est chargé dans l’UI
        Loaded += (_, _) => Subscribe();
        // Se désabonne si retiré du visual tree
        Unloaded += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// Subscribes only if a context is already set; otherwise nothing arrives until the next
    /// Loaded.
    /// </summary>
    private void Subscribe()
    {
        if(HubContext!=null)
            _subscription = HubContext.Logs.SubscribeOnUI(m => Logs.Add(m));
    }

    /// <summary>
    /// Runs the action directly on the UI thread. From another thread it blocks on
    /// Dispatcher.Invoke at Background priority.
    /// </summary>
    private void DispatcherSafe(Action action)
    {
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.Invoke(action, DispatcherPriority.Background);
    }

    /// <summary>
    /// Clearing the field lets a later Loaded subscribe again and makes a repeated Unloaded do
    /// nothing.
    /// </summary>
    private void Unsubscribe()
    {
        _subscription?.Dispose();
        _subscription = null;
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        DispatcherSafe(() =>
        {
            Logs.Clear();
        });
    }

    /// <summary>
    /// Cancelling the dialog writes nothing. Otherwise the file is overwritten (append false) in
    /// UTF-8, and write errors are shown in a message box.
    /// </summary>
    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SaveFileDialog
            {
                Title = "Exporter les logs",
                Filter = "Fichiers texte|*.txt",
                FileName = $"TesterLogs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };
            if (dlg.ShowDialog() == true)
            {
                using var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
                sw.Write(FormatLogs(Logs));
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de l’export : " + ex.Message,
                "Erreur",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Right-clicking an unselected row replaces the selection with that row. Right-clicking inside
    /// an existing selection, or outside any row, leaves the selection as it is.
    /// </summary>
    private void LogsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element, such as a cell's text, to its row.
        var row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row == null || row.IsSelected)
            return;

        LogsGrid.UnselectAll();
        row.IsSelected = true;
        LogsGrid.CurrentItem = row.Item;
    }

    /// <summary>
    /// Disables the menu items that would copy nothing.
    /// </summary>
    private void LogsContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        CopySelectedLogsMenuItem.IsEnabled = LogsGrid.SelectedItems.Count > 0;
        CopyAllLogsMenuItem.IsEnabled = Logs.Count > 0;
    }

    /// <summary>
    /// Filtering Logs through the selected set keeps the copied lines in list order rather than in
    /// the order the rows were selected.
    /// </summary>
    private void CopySelectedLogs_Click(object sender, RoutedEventArgs e)
    {
        var selected = LogsGrid.SelectedItems
            .OfType<LogMessage>()
            .ToHashSet();

        CopyLogsToClipboard(Logs.Where(log => selected.Contains(log)));
    }

    private void CopyAllLogs_Click(object sender, RoutedEventArgs e)
    {
        CopyLogsToClipboard(Logs);
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T parent)
                return parent;

            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Clipboard errors are shown in a message box instead of being thrown to the caller.
    /// </summary>
    private static void CopyLogsToClipboard(IEnumerable<LogMessage> logs)
    {
        try
        {
            var text = FormatLogs(logs);
            if (!string.IsNullOrEmpty(text))
                Clipboard.SetText(text, TextDataFormat.UnicodeText);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible de copier les logs : " + ex.Message,
                "Copie des logs",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static string FormatLogs(IEnumerable<LogMessage> logs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date UTC\tOrigine\tType\tMessage");

        foreach (var log in logs)
        {
            // ToUniversalTime leaves UTC values as they are and treats Local or Unspecified values
            // as local. The invariant culture keeps separators fixed, with seven fraction digits
            // and a Z suffix.
            var timestamp = log.TimestampUtc
                .ToUniversalTime()
                .ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

            sb.Append(FormatField(timestamp));
            sb.Append('\t');
            sb.Append(FormatField(log.Origin?.Name));
            sb.Append('\t');
            sb.Append(FormatField(log.Severity.ToString()));
            sb.Append('\t');
            sb.AppendLine(FormatField(log.Text));
        }

        return sb.ToString();
    }

    /// <summary>
    /// A null value becomes empty. Quoting doubles inner quotes, so a value of say "x" becomes "say
    /// ""x""" wrapped in quotes.
    /// </summary>
    private static string FormatField(string? value)
    {
        var text = value ?? string.Empty;
        if (text.IndexOfAny(['\t', '\r', '\n', '"']) < 0)
            return text;

        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
