/*
 * The About dialog: the program's title and the version of the hub of the window that owns it.
 */
using System.Windows;

namespace ConnectorTester;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => VersionText.Text = $"Version {(Owner as MainWindow)?.HubContextInstance.Version}";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
