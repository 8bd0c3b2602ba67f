/*
 * Edits the key/value properties of the hub settings held by the bound context. Setting HubContext
 * rebuilds the Items rows from HubSettings.Properties, and the grid edits those rows directly. Add
 * creates a row with an unused key and opens it for editing. Apply commits pending edits, rejects
 * blank or case-insensitive duplicate keys, replaces the settings list with copies of the rows,
 * logs a state message and saves when the context is a LightHubContext. Export copies the current
 * rows to the clipboard as indented JSON, whether they have been applied or not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using GarteBex.Immersive.Hub;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Logs;

namespace ConnectorTester.Controls
{
    public partial class HubPropertiesEditor : UserControl
    {
        /// <summary>
        /// Row model for the grid. Every set raises PropertyChanged, even for an unchanged value,
        /// so cells refresh when Key is changed from code, as in BtnAdd_Click or
        /// Grid_RowEditEnding.
        /// </summary>
        public sealed class EditableProperty : INotifyPropertyChanged
        {
            private string _key = string.Empty;
            private string _value = string.Empty;

            public string Key
            {
                get => _key;
                set
                {
                    _key = value;
                    OnPropertyChanged();
                }
            }

            public string Value
            {
                get => _value;
                set
                {
                    _value = value;
                    OnPropertyChanged();
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills propertyName with the calling property's name, so Key and Value
            /// need not pass it.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The change callback reloads the grid on every new context assignment. The default is
        /// null, which leaves the grid empty.
        /// </summary>
        public static readonly DependencyProperty HubContextProperty =
            DependencyProperty.Register(nameof(HubContext), typeof(IHubContext), typeof(HubPropertiesEditor),
                new PropertyMetadata(null, OnHubContextChanged));

        public IHubContext? HubContext
        {
            get => (IHubContext?)GetValue(HubContextProperty);
            set => SetValue(HubContextProperty, value);
        }

        /// <summary>
        /// Get-only, so the XAML binding keeps pointing at the same collection. Reloads clear and
        /// refill it instead of replacing it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<EditableProperty> Items { get; } = new();

        public HubPropertiesEditor()
        {
            InitializeComponent();
        }

        private static void OnHubContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (HubPropertiesEditor)d;
            ctrl.ReloadFromContext();
        }

        /// <summary>
        /// Copies each Property into a new EditableProperty, so grid edits don't reach the settings
        /// until Apply. A null context, null settings or null list gives an empty grid, and null
        /// keys or values become empty strings.
        /// </summary>
        private void ReloadFromContext()
        {
            Items.Clear();

            var props = HubContext?.HubSettings?.Properties ?? new List<Property>();
            foreach (var property in props)
            {
                Items.Add(new EditableProperty { Key = property.Key ?? string.Empty, Value = property.Value ?? string.Empty });
            }
        }

        /// <summary>
        /// Writes indented output with property names left as declared (Properties, Key, Value) and
        /// omits nulls.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Picks the first free key in the sequence NewKey, NewKey1, NewKey2, compared ignoring
        /// case. With rows NewKey and newkey1 present, NewKey and NewKey1 are taken, so NewKey2 is
        /// used.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            const string baseKey = "NewKey";
            var key = baseKey;
            var i = 1;

            while (Items.Any(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)))
                key = $"{baseKey}{i++}";

            var added = new EditableProperty { Key = key, Value = "" };
            Items.Add(added);

            // Selecting the new row and making its key cell current before BeginEdit puts the
            // cursor straight into the key column.
            Grid.SelectedItem = added;
            Grid.CurrentCell = new DataGridCellInfo(added, Grid.Columns[0]);
            Grid.BeginEdit();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (Grid.SelectedItem is EditableProperty selected)
                Items.Remove(selected);
        }

        /// <summary>
        /// Writes the rows to the hub settings only if every key is non-blank and unique ignoring
        /// case. Each failed check shows a message and returns, leaving the settings untouched.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell first and then the row, so text still being typed reaches Items
            // before validation. The row commit runs only if the cell commit succeeded.
            if (Grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true))
                Grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            var missingKey = Items.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Key));
            if (missingKey is not null)
            {
                MessageBox.Show("Une clé est vide. Merci de la renseigner.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Groups keys ignoring case and reports only the first duplicate group. For rows Host
            // and HOST the group key is the first one seen, Host, which is what the message shows.
            var dupKey = Items
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .FirstOrDefault();

            if (dupKey is not null)
            {
                MessageBox.Show($"Clé en double: '{dupKey}'. Les clés doivent être uniques (insensibles à la casse).",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var ctx = HubContext;
            if (ctx?.HubSettings is null)
            {
                MessageBox.Show("HubSettings est introuvable sur le contexte fourni.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Replaces the whole list with new Property objects, so rows deleted in the grid drop
            // out of the settings and later grid edits don't touch them.
            ctx.HubSettings.Properties = Items.Select(x => new Property
            {
                Key = x.Key,
                Value = x.Value
            }).ToList();

            ctx.AddStateMessage(LogMessage.Info("Ajout propriétés effectué", LogOrigin.Hub("Hub")));

            // Save is called here only when the context is a LightHubContext.
            if (ctx is LightHubContext lightHubContext)
                lightHubContext.Save();

            MessageBox.Show("Propriétés appliquées.", "Hub Settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// The JSON shape is {"Properties":[{"Key":...,"Value":...}]}. Serialization or clipboard
        /// exceptions are caught and shown.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var payload = new { Properties = Items.Select(x => new { Key = x.Key, Value = x.Value }).ToList() };
                var json = JsonSerializer.Serialize(payload, JsonSerializerOptions);
                Clipboard.SetText(json);
                MessageBox.Show("Propriétés exportées dans le presse‑papiers.", "Export JSON", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l’export : " + ex.Message, "Export JSON", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ignores cancelled edits and rows that aren't EditableProperty. A blank key is reported
        /// and reset to empty, and a key that matches another row ignoring case is only reported.
        /// Neither check cancels the commit; Apply runs both again.
        /// </summary>
        private void Grid_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            var edited = e.Row?.Item as EditableProperty;
            if (edited is null)
                return;

            if (string.IsNullOrWhiteSpace(edited.Key))
            {
                MessageBox.Show("La clé ne peut pas être vide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                edited.Key = "";
                return;
            }

            // Excludes the edited row by reference so it doesn't match itself.
            var hasDuplicate = Items
                .Where(x => !ReferenceEquals(x, edited))
                .Any(x => string.Equals(x.Key, edited.Key, StringComparison.OrdinalIgnoreCase));

            if (hasDuplicate)
                MessageBox.Show($"La clé '{edited.Key}' existe déjà.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
