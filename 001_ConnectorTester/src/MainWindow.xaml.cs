/*
 * Hosts the hub context and ties the window's lifetime to it. The context is created before
 * InitializeComponent, so XAML bindings through HubContextInstance find it; the window is its own
 * DataContext. Loaded subscribes to connector add and remove events and to the hub's logs, which
 * fill the Activity log tab, and logs a startup message with the number of hub properties.
 * Closing saves the hub and logs a failure without cancelling the close. The PropertiesVisible
 * dependency property, bound two-way to the status bar checkbox, collapses or restores the
 * properties column and remembers its width.
 */
using System;
using System.Collections.Generic;
using ConnectorTester.Extensions;
using System.Windows;
using System.Windows.Controls;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Logs;
using GarteBex.Immersive.Hub.Handles;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace ConnectorTester;

public partial class MainWindow : Window
{
    private readonly List<IHandle> _handles = [];
    private string _logContent = "";
    private readonly LightHubContext _context;
    private readonly ObservableCollection<Property> _properties = [];
    /// <summary>
    /// Width restored when the properties panel is shown again. It starts at the XAML column width.
    /// </summary>
    private double _propertiesPanelWidth = 350;

    public MainWindow()
    {
        _context = new LightHubContext();
        this.ConnectorsDirectory = Path.Combine(AppContext.BaseDirectory, "Connectors");
        InitializeComponent();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    public string ConnectorsDirectory { get; private set; }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (this.HubContextInstance != null)
        {
            HubContextInstance.ConnectorAdded += OnConnectorAdded;
            HubContextInstance.ConnectorRemoved += OnConnectorRemoved;
            // Every hub message is appended to the Activity log tab.
            HubContextInstance.Logs.SubscribeOnUI(m => Log($"[{m.Severity}] {m.Origin.Name} : {m.Text}"));
        }

        this.HubContextInstance?.AddStateMessage(LogMessage.Info($"Hub de test chargé, Propriétés définies trouvées : {this.HubContextInstance.HubSettings.Properties.Count}", LogOrigin.Hub("Hub", null)), null);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        try
        {
            // A failed save is only logged to the hub's state messages; the window still closes.
            this.HubContextInstance?.Save(null);
        }
        catch (Exception ex)
        {
            this.HubContextInstance?.AddStateMessage(LogMessage.Error("Erreur à la sauvegarde de appsettings.json : " + ex.Message, LogOrigin.Hub("Hub", null)), null);
        }
    }

    private void OnConnectorAdded(IConnector c)
    {
    }

    private void OnConnectorRemoved(IConnector c)
    {
    }

    public LightHubContext HubContextInstance => _context;


    public bool PropertiesVisible
    {
        get { return (bool)GetValue(PropertiesVisibleProperty); }
        set { SetValue(PropertiesVisibleProperty, value); }
    }


    /// <summary>
    /// The default true matches the XAML layout. The callback fires only when the value changes, so
    /// the first layout comes from the XAML alone.
    /// </summary>
    public static readonly DependencyProperty PropertiesVisibleProperty =
        DependencyProperty.Register("PropertiesVisible", typeof(bool), typeof(MainWindow), new PropertyMetadata(true, OnPropertiesVisibleChanged));

    private static void OnPropertiesVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((MainWindow)d).ApplyPropertiesVisibility();
    }

    private void ApplyPropertiesVisibility()
    {
        if (PropertiesVisible)
        {
            // MinWidth goes back to 280 together with the saved width, so the restored panel
            // cannot be dragged narrower than before.
            this.PropertiesColumn.MinWidth = 280;
            this.PropertiesColumn.Width = new GridLength(_propertiesPanelWidth);
            this.PropertiesSplitterColumn.Width = new GridLength(10);
            this.PropertiesSplitter.Visibility = Visibility.Visible;
            this.PropertiesTabs.Visibility = Visibility.Visible;
        }
        else
        {
            // Keeps the width the user dragged to: 420 is stored as 420, while an unmeasured
            // column with ActualWidth 0 stores 280.
            this._propertiesPanelWidth = Math.Max(280, this.PropertiesColumn.ActualWidth);
            this.PropertiesTabs.Visibility = Visibility.Collapsed;
            this.PropertiesSplitter.Visibility = Visibility.Collapsed;
            this.PropertiesSplitterColumn.Width = new GridLength(0);
            // MinWidth must drop to 0 first, or layout would clamp the zero width back up to 280.
            this.PropertiesColumn.MinWidth = 0;
            this.PropertiesColumn.Width = new GridLength(0);
        }
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        AboutWindow aboutWindow = new AboutWindow();
        aboutWindow.Owner = this;
        // Opened modally and owned by this window, so it stays above the window and blocks it
        // until it closes.
        aboutWindow.ShowDialog();
    }

    private void Log(string message)
    {
        // Each entry has a time stamp in the current culture's long time format and is appended to
        // the accumulated log text. Invoke blocks the calling thread until the UI thread has run
        // the update.
        _logContent += $"{DateTime.Now:T} - {message}\n";

        // Marshaling vers le thread UI
        Dispatcher.Invoke(() =>
        {
            this.LogTextBlock.Text = _logContent;
        });
    }
}
