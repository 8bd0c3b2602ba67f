/*
 * Scans a folder for plug-in DLLs, keeps those that reference the assembly defining IConnector,
 * and shows one ConnectorEntry row per concrete connector type, pre-filled from a matching saved
 * definition in the hub settings. A single-permit semaphore makes rescans and connect/disconnect
 * tests run one at a time. Starting a connector validates the entry, writes it into the settings
 * and saves them, then creates an instance, fills it from the definition, registers it with the
 * context, and calls Initialize and Connect. Any failure falls back to StopConnectorAsync, which
 * disconnects, unregisters and disposes the instance. A resolver on the default load context looks
 * up missing dependencies in the last scanned folder.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarteBex.Immersive.Hub.Configuration;
using GarteBex.Immersive.Hub.Connectors;
using GarteBex.Immersive.Hub.Logs;

namespace ConnectorTester.Controls;

public partial class ConnectorListControl : UserControl
{
    /// <summary>
    /// Defaults to a "Connectors" folder under the application base directory. ReloadAsync and the
    /// open-folder button read the current value each time, so a new binding value takes effect on
    /// the next scan.
    /// </summary>
    public static readonly DependencyProperty ConnectorsDirectoryProperty =
        DependencyProperty.Register(nameof(ConnectorsDirectory), typeof(string), typeof(ConnectorListControl),
            new PropertyMetadata(Path.Combine(AppContext.BaseDirectory, "Connectors")));

    /// <summary>
    /// May be null. Starting and saving then throw, and logging calls are skipped because they go
    /// through the null-conditional operator.
    /// </summary>
    public static readonly DependencyProperty HubContextProperty =
        DependencyProperty.Register(nameof(HubContext), typeof(LightHubContext), typeof(ConnectorListControl));

    /// <summary>
    /// Set as the list's ItemsSource in the constructor, so each item becomes the DataContext of
    /// its row's buttons.
    /// </summary>
    private readonly ObservableCollection<ConnectorEntry> _entries = [];
    /// <summary>
    /// Held by both ReloadAsync and OnEntryToggleAsync, so a rescan cannot clear the list while a
    /// connector is connecting or disconnecting.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);
    /// <summary>
    /// Loaded can fire more than once, for example when the control is removed from the visual tree
    /// and added again. This flag limits the automatic scan to the first time.
    /// </summary>
    private bool _didInitialScan;
    private bool _resolverAttached;
    /// <summary>
    /// Directory the resolver probes. ReloadAsync resets it to the full path of the scanned folder,
    /// so dependency lookup follows the last scan, not later changes to ConnectorsDirectory.
    /// </summary>
    private string _connectorProbeDirectory = Path.Combine(AppContext.BaseDirectory, "Connectors");

    public string ConnectorsDirectory
    {
        get => (string)GetValue(ConnectorsDirectoryProperty);
        set => SetValue(ConnectorsDirectoryProperty, value);
    }

    public LightHubContext? HubContext
    {
        get => (LightHubContext?)GetValue(HubContextProperty);
        set => SetValue(HubContextProperty, value);
    }

    public ConnectorListControl()
    {
        InitializeComponent();

        ConnectorsList.ItemsSource = _entries;
        Loaded += async (_, _) =>
        {
            // The resolver is attached before the first scan so that dependencies of DLLs loaded
            // during that scan can already be found.
            EnsureDependencyResolverAttached();
            if (_didInitialScan)
                return;

            _didInitialScan = true;
            await ReloadAsync();
        };
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(ConnectorsDirectory))
        {
            MessageBox.Show("Le dossier des connecteurs n'est pas configuré.", "Dossier des connecteurs",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Creates the folder if it does not exist, so Explorer opens an empty folder instead of
        // failing on a missing path.
        Directory.CreateDirectory(ConnectorsDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{ConnectorsDirectory}\"",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Event handlers must be async void; ReloadAsync catches its own exceptions, so nothing
    /// escapes to the dispatcher from the scan body.
    /// </summary>
    private async void ReloadButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Rebuilds the whole list. It stops every running connector, clears the rows, lists the
    /// top-level DLLs and loads each one, and then adds a row for each concrete IConnector type.
    /// Files that fail to load or load only in part are counted once each and reported to the log.
    /// </summary>
    private async Task ReloadAsync()
    {
        await _opLock.WaitAsync();
        try
        {
            ScanStatusText.Foreground = Brushes.DimGray;
            ScanStatusText.Text = "Analyse des connecteurs…";

            // Iterates over a snapshot because each stop is awaited before the collection is
            // cleared.
            foreach (var entry in _entries.ToArray())
                await StopConnectorAsync(entry);

            _entries.Clear();
            // Ensures the folder exists, so EnumerateFiles does not throw on a missing path; it
            // does nothing when the folder is already there.
            Directory.CreateDirectory(ConnectorsDirectory);
            _connectorProbeDirectory = Path.GetFullPath(ConnectorsDirectory);

            // Sorting by file name, ignoring case, gives a stable row order between scans.
            // Subfolders are not searched.
            var assemblies = Directory
                .EnumerateFiles(ConnectorsDirectory, "*.dll", SearchOption.TopDirectoryOnly)
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Counts files, not messages: a file that fails to load or loads only in part adds
            // one.
            var warningCount = 0;
            foreach (var assemblyPath in assemblies)
            {
                Assembly assembly;
                try
                {
                    // A file that is not a loadable assembly throws here. It is counted, logged,
                    // and the scan moves on to the next file.
                    assembly = Assembly.LoadFrom(assemblyPath);
                }
                catch (Exception ex)
                {
                    warningCount++;
                    ReportScanWarning($"Impossible de charger '{Path.GetFileName(assemblyPath)}'. {GetExceptionMessage(ex)}");
                    continue;
                }

                // DLLs that do not reference the contract assembly, such as third-party
                // dependencies copied alongside, are skipped without a warning.
                if (!ReferencesConnectorContract(assembly))
                    continue;

                var types = GetLoadableTypes(assembly, assemblyPath, out var wasPartiallyLoaded);
                if (wasPartiallyLoaded)
                    warningCount++;

                // Keeps only concrete classes that implement IConnector, ordered by full name,
                // ignoring case.
                var connectorTypes = types
                    .Where(type => typeof(IConnector).IsAssignableFrom(type) && !type.IsInterface && !type.IsAbstract)
                    .OrderBy(type => type.FullName, StringComparer.OrdinalIgnoreCase);

                foreach (var connectorType in connectorTypes)
                {
                    // A saved definition whose type name matches makes the row start from the
                    // saved values instead of the attribute defaults.
                    var savedDefinition = FindSavedDefinition(connectorType);
                    _entries.Add(new ConnectorEntry(connectorType, savedDefinition));
                }
            }

            if (_entries.Count > 0)
                ConnectorsList.SelectedIndex = 0;

            // Receives the count of all DLLs found, including the ones skipped as non-connectors.
            UpdateScanStatus(assemblies.Length, warningCount);
        }
        catch (Exception ex)
        {
            // Reached on folder access errors and other unexpected failures. Rows added before the
            // failure stay in the list.
            var message = $"L'analyse des connecteurs a échoué. {GetExceptionMessage(ex)}";
            ScanStatusText.Foreground = Brushes.Firebrick;
            ScanStatusText.Text = message;
            ReportScanWarning(message);
        }
        finally
        {
            _opLock.Release();
        }
    }

    /// <summary>
    /// The action is the opposite of the current state: an active row disconnects, an inactive row
    /// starts a test.
    /// </summary>
    private async void ToggleConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ConnectorEntry entry })
            return;

        await OnEntryToggleAsync(entry, !entry.IsActive);
    }

    /// <summary>
    /// Opens a modal editor for the row. The editor hands back a draft entry and a copy-JSON flag,
    /// which go to SaveConfiguration.
    /// </summary>
    private void ConfigureButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ConnectorEntry entry } || !entry.CanOpenConfiguration)
            return;

        var editor = new ConnectorConfigurationWindow(entry, (draft, copyJson) => SaveConfiguration(entry, draft, copyJson));
        // Setting the owner keeps the dialog above the main window.
        var owner = Window.GetWindow(this);
        if (owner != null)
            editor.Owner = owner;

        editor.ShowDialog();
    }

    /// <summary>
    /// Validates the draft and writes it into the hub settings, then saves. Under a lock on the
    /// connectors list, it keeps a copy of the existing definition's values. If Save throws, it
    /// removes the newly added definition or restores the old values, then rethrows, so the
    /// in-memory settings match what was last saved.
    /// </summary>
    private void SaveConfiguration(ConnectorEntry entry, ConnectorEntry draft, bool copyJson)
    {
        // Active or busy rows are read-only, so a running connector never has its settings changed
        // under it.
        if (!entry.CanEdit)
            throw new InvalidOperationException("Déconnectez le connecteur avant de modifier sa configuration.");

        var context = HubContext ?? throw new InvalidOperationException("Le contexte du Hub de test n’est pas disponible.");
        // Validation trims draft.Name in place and checks for clashes with active connectors.
        ValidateConfiguration(draft, context);

        ConnectorDefinition savedDefinition;
        lock (context.HubSettings.Connectors)
        {
            var existing = FindSavedDefinition(entry.ConnectorType);
            // A detached copy is needed because ApplyDraftToSettings overwrites the existing
            // definition in place.
            var previous = new ConnectorDefinition();
            if (existing != null)
                CopyEditableDefinitionValues(existing, previous);

            // The nested lock inside ApplyDraftToSettings is re-entered on the same thread,
            // because C# lock is reentrant.
            savedDefinition = ApplyDraftToSettings(draft, context);
            try
            {
                context.Save();
            }
            catch
            {
                if (existing == null)
                {
                    context.HubSettings.Connectors.Remove(savedDefinition);
                }
                else
                {
                    CopyEditableDefinitionValues(previous, existing);
                }
                throw;
            }
        }

        // The row takes the draft's values only after a successful save, so a failed save leaves
        // it unchanged.
        entry.CopyEditableValuesFrom(draft);
        entry.SetState("Configuration enregistrée", "Prêt pour un nouveau test de connexion.", Brushes.ForestGreen);
        context.AddStateMessage(LogMessage.Info(
            $"Configuration du connecteur '{entry.Name}' enregistrée.",
            LogOrigin.Hub()));

        if (!copyJson)
            return;

        // A clipboard failure does not undo the save; it only turns the detail text orange and
        // logs a warning.
        try
        {
            Clipboard.SetText(LightHubContext.SerializeConnectorForHub(savedDefinition));
            entry.SetState("Configuration enregistrée", "Le JSON Hub a été copié dans le presse-papiers.", Brushes.ForestGreen);
        }
        catch (Exception ex)
        {
            entry.SetState("Configuration enregistrée", $"Copie du JSON impossible : {ex.Message}", Brushes.DarkOrange);
            context.AddStateMessage(LogMessage.Warn(entry.DetailText, LogOrigin.Hub()));
        }
    }

    /// <summary>
    /// Marks the row busy, which disables its buttons through NotifyActionProperties, and then
    /// starts or stops it. On any failure it stops the connector again, which overwrites the stop
    /// status with a failure status, then logs the error and shows a message box.
    /// </summary>
    private async Task OnEntryToggleAsync(ConnectorEntry entry, bool enable)
    {
        await _opLock.WaitAsync();
        // A click that waited behind another operation does nothing when its row already is in the
        // state asked for, or when a rescan has removed the row.
        if (entry.IsActive == enable || !_entries.Contains(entry))
        {
            _opLock.Release();
            return;
        }
        entry.IsBusy = true;
        try
        {
            if (enable)
            {
                entry.SetState("Validation de la configuration…", null, Brushes.SteelBlue);
                await StartConnectorAsync(entry);
            }
            else
            {
                entry.SetState("Déconnexion en cours…", null, Brushes.SteelBlue);
                await StopConnectorAsync(entry);
            }
        }
        catch (Exception ex)
        {
            // If the start path has already cleaned up, Instance is null and this call only clears
            // IsActive.
            await StopConnectorAsync(entry);
            var message = GetExceptionMessage(ex);
            entry.SetState("Échec de la connexion", message, Brushes.Firebrick);
            HubContext?.AddStateMessage(LogMessage.Error(
                $"Impossible d'activer le connecteur '{entry.Name}'. {message}",
                LogOrigin.Hub()));
            MessageBox.Show(
                $"Le connecteur '{entry.Name}' n'a pas pu être activé.\n\n{message}\n\n" +
                "La configuration reste enregistrée dans appsettings.json. Corrigez-la puis réessayez. " +
                "Les détails techniques sont également disponibles dans les logs.",
                "Test du connecteur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            entry.IsBusy = false;
            _opLock.Release();
        }
    }

    /// <summary>
    /// Validation, settings update and save all run before any instance exists. A failure there
    /// throws before the try block with nothing to clean up, and the saved configuration stays in
    /// place even if the connection later fails.
    /// </summary>
    private async Task StartConnectorAsync(ConnectorEntry entry)
    {
        var context = HubContext ?? throw new InvalidOperationException("Le contexte du Hub de test n'est pas disponible.");
        ValidateConfiguration(entry, context);
        var definition = ApplyDraftToSettings(entry, context);
        context.Save();

        try
        {
            // CreateInstance needs a public parameterless constructor; otherwise it throws, and
            // the catch below handles it.
            var instance = Activator.CreateInstance(entry.ConnectorType) as IConnector
                ?? throw new InvalidOperationException(
                    $"Le type '{entry.ConnectorType.FullName}' ne peut pas être instancié comme connecteur.");
            // The instance is stored at once so that the cleanup in the catch can disconnect and
            // dispose a connector that has only partly started.
            entry.Instance = instance;
            instance.Context = context;

            // The connector is filled from the saved definition and registered with the context
            // before Initialize runs.
            definition.Fill(instance);
            context.AddConnector(instance);

            entry.SetState("Initialisation…", null, Brushes.SteelBlue);
            await instance.Initialize();

            entry.SetState("Connexion…", null, Brushes.SteelBlue);
            // A false result from Connect is turned into an exception, so it goes through the same
            // cleanup and reporting as a thrown error.
            if (!await instance.Connect())
                throw new InvalidOperationException("La méthode Connect a indiqué que la connexion a échoué.");

            // The row counts as active only after Connect has succeeded.
            entry.IsActive = true;
            entry.SetState("Connecté", "Le connecteur est initialisé et prêt pour les tests de handles.", Brushes.ForestGreen);
            context.AddStateMessage(LogMessage.Info(
                $"Connecteur '{entry.Name}' activé avec sa configuration de test.",
                LogOrigin.Hub()));
        }
        catch
        {
            // Cleans up, then rethrows so OnEntryToggleAsync reports the original error.
            await StopConnectorAsync(entry);
            throw;
        }
    }

    /// <summary>
    /// Without an instance this only clears IsActive and leaves the status text as it is. Otherwise
    /// it calls Disconnect and records a false result or an exception as a warning. It then always
    /// unregisters the instance, disposes it if it implements IDisposable, and clears Instance and
    /// IsActive. Warnings change the final status and are logged.
    /// </summary>
    private async Task StopConnectorAsync(ConnectorEntry entry)
    {
        var instance = entry.Instance;
        if (instance == null)
        {
            entry.IsActive = false;
            return;
        }

        var warnings = new List<string>();
        try
        {
            if (!await instance.Disconnect())
                warnings.Add("Le connecteur n'a pas confirmé sa déconnexion.");
        }
        catch (Exception ex)
        {
            warnings.Add(GetExceptionMessage(ex));
        }
        finally
        {
            // Runs even when Disconnect threw, so a failed disconnect never leaves the instance
            // registered with the context.
            HubContext?.RemoveConnector(instance);

            if (instance is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    warnings.Add(GetExceptionMessage(ex));
                }
            }

            entry.Instance = null;
            entry.IsActive = false;
        }

        if (warnings.Count == 0)
        {
            entry.SetState("Déconnecté", "La configuration reste disponible pour un nouveau test.", Brushes.DimGray);
            return;
        }

        // Repeated messages are merged: if Disconnect and Dispose both fail with "X", the detail
        // shows "X" once.
        var message = string.Join(" ", warnings.Distinct(StringComparer.Ordinal));
        entry.SetState("Déconnecté avec avertissement", message, Brushes.DarkOrange);
        HubContext?.AddStateMessage(LogMessage.Warn(
            $"Le connecteur '{entry.Name}' a été arrêté avec un avertissement. {message}",
            LogOrigin.Hub()));
    }

    /// <summary>
    /// Throws InvalidOperationException for the first problem found, in this order: schema error,
    /// blank name, blank pattern, missing required field, failed validation pattern, blank or
    /// duplicate extra key, extra key clashing with a declared key, and name already used by an
    /// active connector. It trims entry.Name as a side effect.
    /// </summary>
    private static void ValidateConfiguration(ConnectorEntry entry, LightHubContext context)
    {
        if (!string.IsNullOrWhiteSpace(entry.SchemaError))
            throw new InvalidOperationException(entry.SchemaError);

        entry.Name = entry.Name.Trim();
        if (string.IsNullOrWhiteSpace(entry.Name))
            throw new InvalidOperationException("Le nom du connecteur est obligatoire.");
        if (string.IsNullOrWhiteSpace(entry.Pattern))
            throw new InvalidOperationException("Le pattern du connecteur est obligatoire.");

        // A required field that holds only whitespace counts as missing.
        var missingProperty = entry.DeclaredProperties.FirstOrDefault(property => property.Required && string.IsNullOrWhiteSpace(property.Value));
        if (missingProperty != null)
            throw new InvalidOperationException($"La propriété '{missingProperty.DisplayName}' est obligatoire.");

        // Only non-blank values that have a pattern are checked, so an empty optional field always
        // passes.
        foreach (var property in entry.DeclaredProperties.Where(property => !string.IsNullOrWhiteSpace(property.Value) && !string.IsNullOrWhiteSpace(property.ValidationPattern)))
        {
            bool isValid;
            try
            {
                // Uses a one-second match timeout. IsMatch succeeds if the pattern matches
                // anywhere in the value, so a pattern like \d+ without anchors accepts "abc1".
                isValid = Regex.IsMatch(property.Value, property.ValidationPattern!, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            }
            catch (RegexMatchTimeoutException)
            {
                throw new InvalidOperationException($"La validation de la propriété '{property.DisplayName}' a dépassé le délai autorisé.");
            }

            if (!isValid)
                throw new InvalidOperationException(property.ValidationMessage ?? $"La valeur de la propriété '{property.DisplayName}' n'est pas valide.");
        }

        if (entry.AdditionalProperties.Any(property => string.IsNullOrWhiteSpace(property.Key)))
            throw new InvalidOperationException("Chaque propriété doit avoir une clé.");

        // Keys are compared after trimming and ignoring case, so " Port" and "port" count as the
        // same key.
        var duplicatedKey = entry.AdditionalProperties
            .GroupBy(property => property.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicatedKey != null)
            throw new InvalidOperationException($"La propriété '{duplicatedKey.Key}' est définie plusieurs fois.");

        var declaredKey = entry.AdditionalProperties.FirstOrDefault(property =>
            entry.DeclaredProperties.Any(declared => string.Equals(declared.Key, property.Key.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (declaredKey != null)
            throw new InvalidOperationException($"La propriété supplémentaire '{declaredKey.Key}' est déjà déclarée par le connecteur.");

        // The entry's own running instance is excluded, so a connected row does not clash with
        // itself.
        if (context.ActiveConnectors.Any(connector => !ReferenceEquals(connector, entry.Instance) &&
                                                       string.Equals(connector.Name, entry.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Un connecteur actif porte déjà le nom '{entry.Name}'.");
        }
    }

    /// <summary>
    /// Returns the definition now held in the settings list, but does not save it. A name already
    /// used by another saved definition, ignoring case, is rejected. A new definition is added; an
    /// existing one is updated in place, so any reference held by the settings stays valid.
    /// </summary>
    private ConnectorDefinition ApplyDraftToSettings(ConnectorEntry entry, LightHubContext context)
    {
        lock (context.HubSettings.Connectors)
        {
            var existing = FindSavedDefinition(entry.ConnectorType);
            if (context.HubSettings.Connectors.FirstOrDefault(definition =>
                    !ReferenceEquals(definition, existing) &&
                    string.Equals(definition.Name, entry.Name, StringComparison.OrdinalIgnoreCase)) != null)
            {
                throw new InvalidOperationException($"Une configuration enregistrée porte déjà le nom '{entry.Name}'.");
            }

            var updated = entry.ToDefinition();
            if (existing == null)
            {
                context.HubSettings.Connectors.Add(updated);
                return updated;
            }

            CopyEditableDefinitionValues(updated, existing);
            return existing;
        }
    }

    /// <summary>
    /// Compares the part of the saved Type before the first comma with the type's full name, using
    /// ordinal comparison, so the assembly part of the saved name is ignored. Returns the first
    /// match, or null when HubContext is null.
    /// </summary>
    private ConnectorDefinition? FindSavedDefinition(Type connectorType)
    {
        var typeName = connectorType.FullName;
        return HubContext?.HubSettings.Connectors.FirstOrDefault(
            definition => string.Equals(GetTypeFullName(definition.Type), typeName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Properties are copied into new Property objects, so the source and destination never share a
    /// list or items.
    /// </summary>
    private static void CopyEditableDefinitionValues(ConnectorDefinition source, ConnectorDefinition destination)
    {
        destination.Name = source.Name;
        destination.Description = source.Description;
        destination.ConnectionString = source.ConnectionString;
        destination.Pattern = source.Pattern;
        destination.Type = source.Type;
        destination.Properties = source.Properties
            .Select(property => new Property { Key = property.Key, Value = property.Value })
            .ToList();
    }


    /// <summary>
    /// Returns whatever types could be loaded. On ReflectionTypeLoadException, the Types array
    /// holds null for each type that failed, and OfType drops those nulls. The names of missing
    /// dependencies come from the FileNotFoundException loader errors.
    /// </summary>
    private Type[] GetLoadableTypes(Assembly assembly, string assemblyPath, out bool wasPartiallyLoaded)
    {
        try
        {
            wasPartiallyLoaded = false;
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            wasPartiallyLoaded = true;
            // For example, a FileName of "Foo, Culture=neutral" becomes "Foo". Blank names are
            // dropped, and duplicates are merged ignoring case.
            var missingAssemblies = ex.LoaderExceptions
                .OfType<FileNotFoundException>()
                .Select(loaderException => GetAssemblySimpleName(loaderException.FileName))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Without any file names to list, the warning falls back to the full exception message
            // chain.
            var dependencyMessage = missingAssemblies.Length == 0
                ? $" {GetExceptionMessage(ex)}"
                : $" Dépendances introuvables : {string.Join(", ", missingAssemblies)}.";

            ReportScanWarning(
                $"Le fichier '{Path.GetFileName(assemblyPath)}' a été chargé partiellement.{dependencyMessage} " +
                "Copiez la sortie complète de publication du connecteur dans ce dossier, pas uniquement sa DLL principale.");
            return ex.Types.OfType<Type>().ToArray();
        }
        catch (Exception ex)
        {
            // Any other failure yields no types but still counts as a problem file.
            wasPartiallyLoaded = true;
            ReportScanWarning($"Impossible d'analyser les types de '{Path.GetFileName(assemblyPath)}'. {GetExceptionMessage(ex)}");
            return Array.Empty<Type>();
        }
    }

    /// <summary>
    /// When the folder has no DLLs, the text keeps the gray color set at the start of the scan.
    /// Otherwise the color is green or orange depending on whether any warnings were counted.
    /// </summary>
    private void UpdateScanStatus(int assemblyCount, int warningCount)
    {
        if (assemblyCount == 0)
        {
            ScanStatusText.Text = "Aucune DLL trouvée. Copiez la sortie complète de publication de votre connecteur dans ce dossier.";
            return;
        }

        // Picks singular or plural wording: 1 gives the singular phrase, and 5 gives "5
        // connecteurs disponibles".
        var available = _entries.Count switch
        {
            0 => "Aucun connecteur disponible",
            1 => "1 connecteur disponible",
            var count => $"{count} connecteurs disponibles"
        };

        if (warningCount == 0)
        {
            ScanStatusText.Foreground = Brushes.DarkGreen;
            ScanStatusText.Text = $"{available}.";
        }
        else
        {
            ScanStatusText.Foreground = Brushes.DarkOrange;
            ScanStatusText.Text = $"{available}. {warningCount} fichier(s) incomplet(s) ou incompatible(s) ; consultez les logs.";
        }
    }

    /// <summary>
    /// Does nothing when HubContext is null.
    /// </summary>
    private void ReportScanWarning(string message)
    {
        HubContext?.AddStateMessage(LogMessage.Warn(message, LogOrigin.Hub()));
    }

    /// <summary>
    /// Returns the simple name from a display name. If AssemblyName cannot parse the string, the
    /// raw string is returned instead.
    /// </summary>
    private static string? GetAssemblySimpleName(string? assemblyName)
    {
        if (string.IsNullOrWhiteSpace(assemblyName))
            return null;

        try
        {
            return new AssemblyName(assemblyName).Name;
        }
        catch
        {
            return assemblyName;
        }
    }

    /// <summary>
    /// Takes the text before the first comma, trimmed: "Acme.Conn, Acme.Plugin" becomes
    /// "Acme.Conn". A string without a comma is only trimmed.
    /// </summary>
    private static string? GetTypeFullName(string? assemblyQualifiedTypeName)
    {
        if (string.IsNullOrWhiteSpace(assemblyQualifiedTypeName))
            return null;

        var separatorIndex = assemblyQualifiedTypeName.IndexOf(',');
        return separatorIndex >= 0
            ? assemblyQualifiedTypeName[..separatorIndex].Trim()
            : assemblyQualifiedTypeName.Trim();
    }

    /// <summary>
    /// Matches references by the simple name of the contract assembly, ignoring case. The contract
    /// assembly itself is also accepted.
    /// </summary>
    private static bool ReferencesConnectorContract(Assembly assembly)
    {
        var contractAssemblyName = typeof(IConnector).Assembly.GetName().Name;
        return assembly == typeof(IConnector).Assembly ||
               assembly.GetReferencedAssemblies().Any(reference =>
                   string.Equals(reference.Name, contractAssemblyName, StringComparison.OrdinalIgnoreCase));
    }

    private void EnsureDependencyResolverAttached()
    {
        if (_resolverAttached)
            return;

        // Resolving is raised only after the default probing has failed to find an assembly.
        AssemblyLoadContext.Default.Resolving += ResolveConnectorDependency;
        _resolverAttached = true;
    }

    /// <summary>
    /// First reuses an assembly already loaded in the context with the same simple name, ignoring
    /// case and version. Otherwise it loads Name.dll from the probe folder, so "Foo" maps to
    /// Foo.dll there. Returning null on any failure lets the runtime raise its usual load error.
    /// </summary>
    private Assembly? ResolveConnectorDependency(AssemblyLoadContext loadContext, AssemblyName assemblyName)
    {
        if (string.IsNullOrWhiteSpace(assemblyName.Name))
            return null;

        // N'autorise que les DLL directes du dossier "Connectors" ; jamais le CodeBase de la DLL.
        if (!string.Equals(Path.GetFileName(assemblyName.Name), assemblyName.Name, StringComparison.Ordinal) ||
            assemblyName.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return null;
        }

        var loaded = loadContext.Assemblies.FirstOrDefault(assembly =>
            string.Equals(assembly.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase));
        if (loaded != null)
            return loaded;

        var candidatePath = Path.Combine(_connectorProbeDirectory, assemblyName.Name + ".dll");
        if (!File.Exists(candidatePath))
            return null;

        try
        {
            return loadContext.LoadFromAssemblyPath(Path.GetFullPath(candidatePath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the inner-exception chain and skips blank or repeated messages, so outer "A", inner
    /// "B", innermost "A" gives "A B".
    /// </summary>
    private static string GetExceptionMessage(Exception exception)
    {
        var messages = new List<string>();
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message) && !messages.Contains(current.Message, StringComparer.Ordinal))
                messages.Add(current.Message);
        }

        return string.Join(" ", messages);
    }

    /// <summary>
    /// View model for one connector row, also used as the editor's draft. It holds the editable
    /// values, the schema-derived property fields, the running instance and the status shown in the
    /// row. IsActive and IsBusy drive every button label and enabled state.
    /// </summary>
    internal sealed class ConnectorEntry : INotifyPropertyChanged
    {
        private string _name;
        private string _description;
        private string _pattern;
        private string _connectionString;
        private bool _isActive;
        private bool _isBusy;
        private string _statusText = "Prêt à configurer";
        private string _detailText = "Renseignez les paramètres puis lancez le test de connexion.";
        private Brush _statusBrush = Brushes.DimGray;

        /// <summary>
        /// Starts from the saved definition when one exists, otherwise from the defaults and
        /// metadata attributes. For example, a type with no attributes and no saved definition gets
        /// its own short type name as the name and empty other values.
        /// </summary>
        public ConnectorEntry(Type connectorType, ConnectorDefinition? savedDefinition)
        {
            ConnectorType = connectorType;
            AssemblyQualifiedName = connectorType.AssemblyQualifiedName ?? connectorType.FullName ?? connectorType.Name;

            var defaultsAttribute = connectorType.GetCustomAttribute<ConnectorDefaultsAttribute>(true);
            var metadata = connectorType.GetCustomAttribute<ConnectorMetadataAttribute>(true);
            TypeDisplayName = FirstValue(metadata?.Name, connectorType.FullName, connectorType.Name);

            if (savedDefinition == null)
            {
                _name = FirstValue(defaultsAttribute?.DefaultName, metadata?.Name, connectorType.Name);
                _description = FirstValue(defaultsAttribute?.Description, metadata?.DefaultDescription, string.Empty);
                _pattern = defaultsAttribute?.Pattern ?? string.Empty;
                _connectionString = defaultsAttribute?.ConnectionString ?? string.Empty;
            }
            else
            {
                _name = FirstValue(savedDefinition.Name, connectorType.Name);
                _description = savedDefinition.Description ?? string.Empty;
                _pattern = savedDefinition.Pattern ?? string.Empty;
                _connectionString = savedDefinition.ConnectionString ?? string.Empty;
            }

            IReadOnlyList<ConnectorPropertyAttribute> schema;
            try
            {
                // A schema that cannot be read is recorded in SchemaError. While the row is
                // inactive, this blocks starting and saving, and the status shows the error.
                schema = ConnectorPropertyAttribute.GetSchema(connectorType);
            }
            catch (Exception ex)
            {
                schema = Array.Empty<ConnectorPropertyAttribute>();
                SchemaError = GetExceptionMessage(ex);
                _statusText = "Schéma de configuration invalide";
                _detailText = SchemaError;
                _statusBrush = Brushes.Firebrick;
            }

            var savedProperties = savedDefinition?.Properties ?? [];
            foreach (var descriptor in schema)
            {
                var saved = savedProperties.FirstOrDefault(property =>
                    string.Equals(property.Key, descriptor.Key, StringComparison.OrdinalIgnoreCase));
                // Each declared field takes the saved value with the same key, ignoring case, then
                // the descriptor default, then an empty string.
                DeclaredProperties.Add(new ConnectorPropertyField(descriptor, saved?.Value ?? descriptor.DefaultValue ?? string.Empty));
            }

            // Saved keys that match no schema key become extra properties, so unknown keys survive
            // a load and save.
            foreach (var saved in savedProperties.Where(property =>
                         !schema.Any(descriptor => string.Equals(descriptor.Key, property.Key, StringComparison.OrdinalIgnoreCase))))
            {
                AdditionalProperties.Add(new EditableConnectorProperty
                {
                    Key = saved.Key ?? string.Empty,
                    Value = saved.Value ?? string.Empty
                });
            }

            // Only replaces the initial status when no schema error has already set it.
            if (savedDefinition != null && string.IsNullOrWhiteSpace(SchemaError))
            {
                _statusText = "Configuration enregistrée";
                _detailText = "Vous pouvez la modifier ou lancer directement un test de connexion.";
            }
        }

        public Type ConnectorType { get; }

        public string TypeDisplayName { get; }

        /// <summary>
        /// Written to the definition's Type on save; falls back to the full name, then the short
        /// name.
        /// </summary>
        public string AssemblyQualifiedName { get; }

        public ObservableCollection<ConnectorPropertyField> DeclaredProperties { get; } = [];

        public ObservableCollection<EditableConnectorProperty> AdditionalProperties { get; } = [];

        public bool HasDeclaredProperties => DeclaredProperties.Count > 0;

        public bool ShowUndeclaredSchemaNotice => !HasDeclaredProperties && string.IsNullOrWhiteSpace(SchemaError);

        public string? SchemaError { get; }

        /// <summary>
        /// Set by StartConnectorAsync and cleared by StopConnectorAsync.
        /// </summary>
        public IConnector? Instance { get; set; }

        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public string Pattern
        {
            get => _pattern;
            set => SetField(ref _pattern, value);
        }

        public string ConnectionString
        {
            get => _connectionString;
            set => SetField(ref _connectionString, value);
        }

        /// <summary>
        /// Raises change notifications for the derived button and editor properties only when the
        /// value actually changes.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (SetField(ref _isActive, value))
                    NotifyActionProperties();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (SetField(ref _isBusy, value))
                    NotifyActionProperties();
            }
        }

        /// <summary>
        /// The setters are private, so the status triple changes only through SetState.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetField(ref _statusText, value);
        }

        public string DetailText
        {
            get => _detailText;
            private set => SetField(ref _detailText, value);
        }

        public Brush StatusBrush
        {
            get => _statusBrush;
            private set => SetField(ref _statusBrush, value);
        }

        public bool HasAdditionalProperties => AdditionalProperties.Count > 0;

        /// <summary>
        /// For example, 3 declared and 1 extra property with a connection string set gives "4
        /// paramètres · Chaîne de connexion renseignée".
        /// </summary>
        public string ConfigurationSummary =>
            $"{DeclaredProperties.Count + AdditionalProperties.Count} paramètres · " +
            (string.IsNullOrWhiteSpace(ConnectionString) ? "Sans chaîne de connexion" : "Chaîne de connexion renseignée");

        public bool CanOpenConfiguration => !IsBusy;

        public string ConfigureLabel => IsActive ? "Voir la configuration" : "Configurer…";

        public string EditorModeLabel => CanEdit ? "MODIFICATION" : "LECTURE SEULE";

        public string EditorHint => CanEdit
            ? "Enregistrer conserve la configuration dans appsettings.json. Annuler ignore les changements."
            : "Déconnectez le connecteur pour modifier ses paramètres.";

        public string CloseLabel => CanEdit ? "Annuler" : "Fermer";

        /// <summary>
        /// Declared fields are matched by exact key with Single, which throws unless the source has
        /// exactly one field per key, so the source must share this entry's schema. Extra
        /// properties are replaced by fresh copies, so later edits to the draft do not reach this
        /// entry.
        /// </summary>
        public void CopyEditableValuesFrom(ConnectorEntry source)
        {
            Name = source.Name;
            Pattern = source.Pattern;
            ConnectionString = source.ConnectionString;
            Description = source.Description;

            foreach (var field in DeclaredProperties)
                field.Value = source.DeclaredProperties.Single(property => property.Key == field.Key).Value;

            AdditionalProperties.Clear();
            foreach (var property in source.AdditionalProperties)
            {
                AdditionalProperties.Add(new EditableConnectorProperty { Key = property.Key, Value = property.Value });
            }
            OnPropertyChanged(nameof(ConfigurationSummary));
            OnPropertyChanged(nameof(HasAdditionalProperties));
        }

        public bool CanEdit => !IsActive && !IsBusy;

        /// <summary>
        /// An active row can always be disconnected; an inactive row can start only when its schema
        /// was read without error.
        /// </summary>
        public bool CanToggle => !IsBusy && (IsActive || string.IsNullOrWhiteSpace(SchemaError));

        public string ActionLabel => IsBusy ? "Traitement en cours…" : IsActive ? "Déconnecter" : "Tester la connexion";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Builds a fresh definition. The name is trimmed, and a blank description or connection
        /// string is stored as null. A declared field is written only if it is required or has a
        /// value. Extra keys are trimmed and values kept as they are; the pattern is not trimmed.
        /// </summary>
        public ConnectorDefinition ToDefinition()
        {
            var definition = new ConnectorDefinition
            {
                Name = Name.Trim(),
                Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
                Pattern = Pattern,
                ConnectionString = string.IsNullOrWhiteSpace(ConnectionString) ? null : ConnectionString,
                Type = AssemblyQualifiedName
            };

            var properties = new List<Property>();
            properties.AddRange(DeclaredProperties
                .Where(property => property.Required || !string.IsNullOrWhiteSpace(property.Value))
                .Select(property => new Property { Key = property.Key, Value = property.Value }));
            properties.AddRange(AdditionalProperties.Select(property => new Property
            {
                Key = property.Key.Trim(),
                Value = property.Value
            }));

            definition.Properties = properties;
            return definition;
        }

        /// <summary>
        /// Sets the status, detail and color together so the three never disagree.
        /// </summary>
        public void SetState(string status, string? details, Brush brush)
        {
            StatusText = status;
            DetailText = details;
            StatusBrush = brush;
        }

        /// <summary>
        /// Returns the first non-blank value, or an empty string: (null, " ", "X") gives "X".
        /// </summary>
        private static string FirstValue(params string?[] values) =>
            values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

        /// <summary>
        /// Returns whether the value changed, so callers can raise notifications for the properties
        /// that depend on it.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises notifications for the computed properties that depend on IsActive or IsBusy,
        /// since they have no setters of their own.
        /// </summary>
        private void NotifyActionProperties()
        {
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanToggle));
            OnPropertyChanged(nameof(ActionLabel));
            OnPropertyChanged(nameof(CanOpenConfiguration));
            OnPropertyChanged(nameof(ConfigureLabel));
            OnPropertyChanged(nameof(EditorModeLabel));
            OnPropertyChanged(nameof(EditorHint));
            OnPropertyChanged(nameof(CloseLabel));
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// One schema-declared setting. Only Value can change; the key is trimmed, and required fields
    /// get a " *" suffix on their label.
    /// </summary>
    internal sealed class ConnectorPropertyField : INotifyPropertyChanged
    {
        private string _value;

        public ConnectorPropertyField(ConnectorPropertyAttribute descriptor, string value)
        {
            Key = descriptor.Key.Trim();
            DisplayName = string.IsNullOrWhiteSpace(descriptor.DisplayName) ? Key : descriptor.DisplayName;
            Label = descriptor.Required ? DisplayName + " *" : DisplayName;
            Description = descriptor.Description;
            Example = descriptor.Example;
            Required = descriptor.Required;
            IsSecret = descriptor.IsSecret;
            ValidationPattern = descriptor.ValidationPattern;
            ValidationMessage = descriptor.ValidationMessage;
            _value = value;
        }

        public string Key { get; }

        public string DisplayName { get; }

        public string Label { get; }

        public string? Description { get; }

        public string? Example { get; }

        public bool Required { get; }

        public bool IsSecret { get; }

        public bool IsPlainText => !IsSecret;

        public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

        public bool HasExample => !string.IsNullOrWhiteSpace(Example);

        public string ExampleText => $"Exemple : {Example}";

        public string? ValidationPattern { get; }

        public string? ValidationMessage { get; }

        public string Value
        {
            get => _value;
            set
            {
                // Uses ordinal comparison, so a change in letter case counts as a change and
                // raises the notification.
                if (string.Equals(_value, value, StringComparison.Ordinal)) return;
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Free key/value pair not declared by the schema. It starts as two empty strings, and its key
    /// is trimmed only during validation and in ToDefinition.
    /// </summary>
    internal sealed class EditableConnectorProperty : INotifyPropertyChanged
    {
        private string _key = string.Empty;
        private string _value = string.Empty;

        public string Key { get => _key; set => SetField(ref _key, value); }
        public string Value { get => _value; set => SetField(ref _value, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void SetField(ref string field, string value, [CallerMemberName] string? propertyName = null)
        {
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
