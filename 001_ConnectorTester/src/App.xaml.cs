/*
 * The tester's start: the application opens MainWindow (App.xaml's StartupUri).
 */
using System.Windows;

namespace ConnectorTester;

public partial class App : Application
{
}
