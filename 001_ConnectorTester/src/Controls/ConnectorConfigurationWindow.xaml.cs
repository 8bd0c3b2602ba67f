/*
 * Edits a copy of a connector entry in a modal dialog and passes it to a save callback supplied by
 * the caller. The constructor builds a Draft from the source's type and definition, copies its
 * runtime state and editable values, and binds the form to it, so Cancel leaves the source
 * untouched. Save first commits any pending grid edit and then calls the callback. Success closes
 * the dialog; an exception keeps it open and shows the message in the banner. Secret values go
 * through PasswordBox handlers, because PasswordBox.Password cannot be bound.
 */
using System.Windows;
using System.Windows.Controls;
using ConnectorTester.Extensions;

namespace ConnectorTester.Controls;

public partial class ConnectorConfigurationWindow : Window
{
    /// <summary>
    /// Receives the draft and whether JSON should also be copied; it may throw to reject the draft.
    /// </summary>
    private readonly Action<ConnectorListControl.ConnectorEntry, bool> _save;

    internal ConnectorConfigurationWindow(ConnectorListControl.ConnectorEntry source,
        Action<ConnectorListControl.ConnectorEntry, bool> save)
    {
        Draft = new ConnectorListControl.ConnectorEntry(source.ConnectorType, source.ToDefinition())
        {
            IsActive = source.IsActive,
            IsBusy = source.IsBusy,
            Instance = source.Instance
        };
        Draft.CopyEditableValuesFrom(source);
        _save = save;

        InitializeComponent();

        // XAML bindings such as Name, CanEdit and AdditionalProperties resolve against the draft,
        // never against the source entry.
        DataContext = Draft;
        // SizeToContent grows the height with the grid, so the window is capped to the screen work
        // area.
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
    }

    internal ConnectorListControl.ConnectorEntry Draft { get; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Save(copyJson: false);
    }

    private void SaveAndCopyButton_Click(object sender, RoutedEventArgs e)
    {
        Save(copyJson: true);
    }

    private void Save(bool copyJson)
    {
        if (!Draft.CanEdit)
        {
            return;
        }

        // Cell then row: a failed validation makes CommitEdit return false, and the save stops
        // before the callback sees half-edited values.
        var gridCellValidated = AdditionalPropertiesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        var gridRowValidated = AdditionalPropertiesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (!gridCellValidated || !gridRowValidated)
        {
            return;
        }

        try
        {
            _save(Draft, copyJson);
            // Setting DialogResult closes the window opened with ShowDialog and reports success to
            // the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // The window stays open so the user can correct the draft and retry.
            ValidationMessage.Text = ex.Message;
            ValidationBanner.Visibility = Visibility.Visible;
        }
    }

    private void AddPropertyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!Draft.CanEdit)
        {
            return;
        }

        // Finds the first free key, ignoring case. If NewKey and newkey1 exist, the loop tries
        // NewKey1 and then returns NewKey2.
        var index = 1;
        var key = "NewKey";
        while (Draft.AdditionalProperties.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)))
        {
            key = $"NewKey{index++}";
        }

        var newProperty = new ConnectorListControl.EditableConnectorProperty { Key = key };
        Draft.AdditionalProperties.Add(newProperty);
        // Selects the new row, scrolls to it and opens the Key column for editing, so the user can
        // type the name at once.
        AdditionalPropertiesGrid.SelectedItem = newProperty;
        AdditionalPropertiesGrid.ScrollIntoView(newProperty);
        AdditionalPropertiesGrid.CurrentCell = new DataGridCellInfo(newProperty, AdditionalPropertiesGrid.Columns[0]);
        AdditionalPropertiesGrid.BeginEdit();
    }

    private void RemovePropertyButton_Click(object sender, RoutedEventArgs e)
    {
        if (!Draft.CanEdit)
        {
            return;
        }

        // With no row selected, nothing is removed.
        if (AdditionalPropertiesGrid.SelectedItem is ConnectorListControl.EditableConnectorProperty selectedProperty)
        {
            Draft.AdditionalProperties.Remove(selectedProperty);
        }
    }

    /// <summary>
    /// Fills the PasswordBox of a secret declared field with its current value when it loads, only
    /// for ConnectorPropertyField rows.
    /// </summary>
    private void SecretValueBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox && passwordBox.DataContext is ConnectorListControl.ConnectorPropertyField field)
        {
            passwordBox.Password = field.Value;
        }
    }

    private void SecretValueBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!Draft.CanEdit)
        {
            return;
        }

        // Each keystroke is written straight back to the field, since no binding carries the
        // password.
        if (sender is PasswordBox passwordBox && passwordBox.DataContext is ConnectorListControl.ConnectorPropertyField field)
        {
            field.Value = passwordBox.Password;
        }
    }
}
