/*
 * Shows snapshots from a handle-change stream in two ways: a table with one row per path, updated
 * in place, and a log that only grows. Setting HandleChanges resubscribes and empties the table
 * and its index, but keeps the log. Each snapshot runs on the UI thread, where it adds a log entry
 * and then updates or inserts a table row found through a case-insensitive path index. Selecting
 * or double-clicking an entry in the visible view opens a modal write window for that path when
 * HubContext is set. That window is seeded with the table's last value for the path.
 */
using ConnectorTester.Extensions;
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Handles;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ConnectorTester.Controls;

public partial class HandleChangesView : UserControl
{
    public HandleChangesView()
    {
        InitializeComponent();

        // Both views bind to collections owned by this control, so snapshot handling only has to
        // change the collections for the screen to follow.
        Grid.ItemsSource = _rows;
        ListLog.ItemsSource = _log;

        // Unloaded disposes the subscription; a later load subscribes again to the same stream and
        // keeps the table's rows.
        Unloaded += (_, __) => Unsubscribe();
        Loaded += (_, __) => _subscription ??= HandleChanges?.SubscribeOnUI(OnSnapshot);
    }

    /// <summary>
    /// Blocks re-entry into OpenWriteDialog, for example a second double-click that arrives while
    /// the modal window is open.
    /// </summary>
    private bool _isWriteDialogOpen;

    /// <summary>
    /// A new or cleared hub context decides again whether the write button may be enabled.
    /// </summary>
    public static readonly DependencyProperty HubContextProperty =
        DependencyProperty.Register(
            nameof(HubContext),
            typeof(IHubContext),
            typeof(HandleChangesView),
            new PropertyMetadata(null, (d, _) => ((HandleChangesView)d).UpdateWriteAvailability()));

    public IHubContext? HubContext
    {
        get => (IHubContext?)GetValue(HubContextProperty);
        set => SetValue(HubContextProperty, value);
    }

    // ===== Dependency properties =====
    public static readonly DependencyProperty IsLogModeProperty =
        DependencyProperty.Register(
            nameof(IsLogMode),
            typeof(bool),
            typeof(HandleChangesView),
            new PropertyMetadata(false, (d, _) => ((HandleChangesView)d).UpdateWriteAvailability()));

    /// <summary>
    /// Switching mode swaps the visible view through the XAML triggers and re-evaluates write
    /// availability, because SelectedPath reads the selection of whichever view is visible.
    /// </summary>
    public bool IsLogMode
    {
        get => (bool)GetValue(IsLogModeProperty);
        set => SetValue(IsLogModeProperty, value);
    }
    public static readonly DependencyProperty HandleChangesProperty =
        DependencyProperty.Register(
            nameof(HandleChanges),
            typeof(IObservable<HandleSnapshot>),
            typeof(HandleChangesView),
            new PropertyMetadata(null, OnHandleChangesChanged));

    public IObservable<HandleSnapshot>? HandleChanges
    {
        get => (IObservable<HandleSnapshot>?)GetValue(HandleChangesProperty);
        set => SetValue(HandleChangesProperty, value);
    }

    /// <summary>
    /// Any new stream, null included, resets the table, while the log keeps its entries.
    /// </summary>
    private static void OnHandleChangesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((HandleChangesView)d).Resubscribe((IObservable<HandleSnapshot>?)e.NewValue);
    }

    // ===== State =====
    private sealed class HandleRow : INotifyPropertyChanged
    {
        private string _path = string.Empty;
        private string _status = string.Empty;
        private string? _value;
        private DateTime? _changeDate;

        /// <summary>
        /// Each setter raises PropertyChanged, so a table row already on screen refreshes when a
        /// later snapshot for the same path arrives.
        /// </summary>
        public string Path
        {
            get => _path;
            set { _path = value; OnPropertyChanged(nameof(Path)); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        public string? Value
        {
            get => _value;
            set { _value = value; OnPropertyChanged(nameof(Value)); }
        }

        public DateTime? ChangeDate
        {
            get => _changeDate;
            set
            {
                _changeDate = value;
                OnPropertyChanged(nameof(ChangeDate));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    /// <summary>
    /// Timestamp is the local time the snapshot was received, not the handle's change date, and it
    /// is the date the export writes.
    /// </summary>
    private sealed class LogRow
    {
        public DateTime Timestamp { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? Value { get; set; }

        public DateTime? ChangeDate { get; set; }
    }
    private readonly ObservableCollection<LogRow> _log = new();
    private readonly ObservableCollection<HandleRow> _rows = new();
    /// <summary>
    /// Case-insensitive, so paths that differ only in letter case share one table row; it is always
    /// cleared together with _rows.
    /// </summary>
    private readonly Dictionary<string, HandleRow> _index = new(StringComparer.OrdinalIgnoreCase);
    private IDisposable? _subscription;

    private void Resubscribe(IObservable<HandleSnapshot>? observable)
    {
        Unsubscribe();
        _rows.Clear();
        _index.Clear();
        // With a null stream the view stays empty and unsubscribed.
        if (observable == null) return;

        // Subscribes through the property, which already holds the new value by the time the
        // change callback runs.
        _subscription = HandleChanges?.SubscribeOnUI(OnSnapshot);
    }

    private void Unsubscribe()
    {
        _subscription?.Dispose();
        _subscription = null;
    }

    /// <summary>
    /// Runs the action inline on the UI thread; from any other thread it blocks the caller on a
    /// synchronous Invoke at Background priority.
    /// </summary>
    private void DispatcherSafe(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action, DispatcherPriority.Background);
    }

    private void OnSnapshot(HandleSnapshot s)
    {
        DispatcherSafe(() =>
        {
            var path = s.Path ?? string.Empty;
            // Snapshots with a null or blank path are dropped from both the log and the table.
            if (string.IsNullOrWhiteSpace(path)) return;

            // Every accepted snapshot is logged, including repeats for a path already in the
            // table.
            _log.Add(new LogRow
            {
                Timestamp = DateTime.Now,
                Path = path,
                Status = s.Status.ToString(),
                Value = FormatValue(s.Value),
                ChangeDate = s.ChangeDate?.ToLocalTime()
            });

            // A known path updates its row in place and adds nothing, which keeps the table at one
            // row per path.
            if (_index.TryGetValue(path, out var existing))
            {
                existing.Status = s.Status.ToString();
                existing.Value = FormatValue(s.Value);
                existing.ChangeDate = s.ChangeDate?.ToLocalTime();
                return;
            }

            var row = new HandleRow
            {
                Path = path,
                Status = s.Status.ToString(),
                Value = FormatValue(s.Value),
                ChangeDate = s.ChangeDate?.ToLocalTime()
            };

            // The index and the collection stay in step, and rows appear in the order their paths
            // first arrived.
            _index[path] = row;
            _rows.Add(row);
        });
    }

    /// <summary>
    /// DateTime values use the same pattern as the table's Date column, other values use ToString,
    /// and null stays null.
    /// </summary>
    private static string? FormatValue(object? value)
        => value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : value?.ToString();

    // ===== Écriture handle =====

    private string? SelectedPath
    {
        get
        {
            // Reads only the visible view, so a selection left in the hidden view is ignored.
            return IsLogMode
                ? (ListLog?.SelectedItem as LogRow)?.Path
                : (Grid?.SelectedItem as HandleRow)?.Path;
        }
    }

    private void UpdateWriteAvailability()
    {
        // Skips the update while the named button does not yet exist.
        if (WriteSelectedButton != null)
            WriteSelectedButton.IsEnabled = HubContext != null && !string.IsNullOrWhiteSpace(SelectedPath);
    }

    private void HandleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateWriteAvailability();
    }

    private void WriteSelected_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectedPath;
        // The button is enabled only with a hub context and a non-blank path, and OpenWriteDialog
        // checks the context again.
        if (path != null)
            OpenWriteDialog(path);
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button double-click opens the dialog.
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject dep) return;

        // Walks up from the clicked element to its row container; clicks on headers or empty space
        // find no row and are ignored.
        var row = ItemsControl.ContainerFromElement(Grid, dep) as DataGridRow;
        if (row?.Item is not HandleRow hr) return;

        // Makes the selection match the dialog's path and marks the event handled.
        Grid.SelectedItem = hr;
        e.Handled = true;

        OpenWriteDialog(hr.Path);
    }

    private void ListLog_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject dep) return;

        var item = ItemsControl.ContainerFromElement(ListLog, dep) as ListBoxItem;
        // The dialog's initial value still comes from the table index, not from this log entry's
        // value.
        if (item?.Content is not LogRow row) return;

        ListLog.SelectedItem = row;
        e.Handled = true;

        OpenWriteDialog(row.Path);
    }
    private void OpenWriteDialog(string path)
    {
        // Does nothing without a hub context or while a dialog is already open.
        if (HubContext == null || _isWriteDialogOpen) return;

        _isWriteDialogOpen = true;
        try
        {
            // For a path with no table row, row stays null and the dialog starts with a null
            // value.
            _index.TryGetValue(path, out var row);

            var win = new HandleWriteWindow(
             HubContext!,
             path,
              currentValue: row?.Value,
                HandleChanges
            );

            // When the control is hosted in a window, that window owns the modal dialog.
            var owner = Window.GetWindow(this);
            if (owner != null)
                win.Owner = owner;

            // ShowDialog blocks until the window closes, and the finally clears the flag even if
            // creating or showing the window throws.
            win.ShowDialog();
        }
        finally
        {
            _isWriteDialogOpen = false;
        }
    }




    // logs

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the log; the table and its index are untouched.
        DispatcherSafe(() => _log.Clear());
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        try
        {

            var dlg = new SaveFileDialog
            {
                Title = "Exporter les logs",
                Filter = "Fichiers texte|*.txt",
                FileName = $"HandleLogs_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };


            if (dlg.ShowDialog() == true)
            {
                // Overwrites any existing file, and the writer is disposed when the if block ends.
                using var writer = new StreamWriter(dlg.FileName, append: false, Encoding.UTF8);
            
                writer.WriteLine("Date\tStatus\tPath\tValue");

                foreach (var row in _log)
                {
                    // Local receipt times are converted to UTC and written in invariant round-trip
                    // form ending in Z.
                    var date = row.Timestamp.ToUniversalTime()
                        .ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

                    // Pads statuses shorter than 12 characters to line the columns up; longer ones
                    // are written whole.
                    var status = row.Status.PadRight(12);
                    var path = row.Path ?? string.Empty;
                    var value = row.Value ?? string.Empty;

                    writer.WriteLine($"{date}\t{status}\t{path}\t{value}");
                }
            }

        }
        catch (Exception ex)
        {
            // Errors from the dialog or from writing the file are shown to the user instead of
            // being thrown on.
            MessageBox.Show("Erreur lors de l’export : " + ex.Message, "Erreur",MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
