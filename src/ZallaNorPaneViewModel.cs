/*
 * Backs a docked pane that signs the user in to a cloud account and builds a project list by
 * merging cloud projects, backups and phone files. It previews the layers inside a chosen source
 * and imports the checked layers into the open map. Most work runs through RunAsync, which sets
 * Busy, so actions launched that way never overlap, and any exception they throw ends up in
 * Status. Two counters, _accessGeneration and _layerGeneration, are read before each await and
 * compared after it. Results that arrive after a sign-out, an organization switch or a newer
 * preview are therefore dropped. A five-second timer keeps the connection state and the import
 * destination current.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Input;
using ZallaNor.ArcGISPro.Services;

namespace ZallaNor.ArcGISPro;

internal class ZallaNorPaneViewModel : ArcGIS.Desktop.Framework.Contracts.DockPane
{
    /// <summary>
    /// The shared runtime holds the cloud session, the local listener, the assistant permissions
    /// and the import pipeline. The pane reads that state from it on demand, through the getters
    /// and the timer, rather than keeping its own copies.
    /// </summary>
    private readonly AddinRuntime _runtime = AddinRuntime.Current;
    /// <summary>
    /// Maps a RemoteSource Id to the local path of its downloaded file, using ordinal comparison.
    /// PreviewRemoteAsync reuses an entry only while the file still exists on disk. Entries are
    /// dropped when their source is deleted, and the whole map is cleared with the account data.
    /// </summary>
    private readonly Dictionary<string, string> _downloadCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Every layer extracted from the current preview, across all projects the file contains.
    /// Layers shows only the subset for SelectedFileProject. A count above zero is what the code
    /// treats as "a preview is open".
    /// </summary>
    private IReadOnlyList<LayerSource> _previewLayers = Array.Empty<LayerSource>();
    /// <summary>
    /// Runs on the UI dispatcher, so its tick handler can touch bound properties and collections
    /// directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    private string _status = "Recuperando tu cuenta…";
    private string _email = "";
    private string _localPath = "";
    private string _previewTitle = "";
    private string _previewBadge = "";
    private bool _busy;
    private bool _hasError;
    private ProjectChoice? _selectedProject;
    private RemoteSource? _selectedSource;
    private CloudOrganization? _selectedOrganization;
    private string? _selectedFileProject;
    private bool _copyExisting;
    private bool _destinationChecking;
    private bool _importing;
    private double _importFraction;
    /// <summary>
    /// Set only while ImportSelectedAsync is running. StopImportCommand cancels it, and its
    /// can-execute check reads whether cancellation was already requested, so Stop works once per
    /// import.
    /// </summary>
    private CancellationTokenSource? _importCancel;
    /// <summary>
    /// Incremented whenever account data is discarded. Async methods capture it before awaiting and
    /// stop if it has moved. For example, a RefreshAsync that captured 3 finds 4 after a sign-out
    /// and drops its lists instead of showing the old account's projects.
    /// </summary>
    private long _accessGeneration;
    /// <summary>
    /// Incremented by ClearLayers, ApplyProjectFilter and destination changes. Previews and
    /// already-imported checks compare against it, so a slower, older load cannot overwrite the
    /// layers of a newer one.
    /// </summary>
    private long _layerGeneration;
    private ImportDestination? _destination;
    /// <summary>
    /// Stays true until the startup task in the constructor finishes. While true, ShowLogin is
    /// false and OnShow does not refresh, so the login form is not shown before the saved session
    /// has been checked.
    /// </summary>
    private bool _initializing = true;
    private string _projectSearch = "";
    private string _fileSearch = "";
    private string _layerSearch = "";
    /// <summary>
    /// True only while ChangeSearch refreshes a collection view. The SelectedProject and
    /// SelectedSource setters ignore a null that arrives during that window. This keeps a
    /// filtered-out selection from clearing the file and layer lists on each keystroke.
    /// </summary>
    private bool _refreshingFilter;
    private string _displayName = "";
    private string _organizationName = "";
    private string _verificationEmail = "";
    private bool _showClaudeOptions;
    private bool _showRegister;
    /// <summary>
    /// Written by RefreshAsync. OnShow reloads only when more than a minute has passed since then;
    /// MinValue makes that test pass before any refresh has happened.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Opened through the shell by GetAppCommand, so the system's default handler receives it.
    /// </summary>
    private const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=com.zallanor.app";

    protected ZallaNorPaneViewModel()
    {
        // UpdateConnection is queued on the UI dispatcher, so its property notifications are
        // raised on the UI thread whichever thread raises StatusChanged.
        _runtime.StatusChanged += _ =>
            System.Windows.Application.Current.Dispatcher.InvokeAsync(UpdateConnection);

        // The tick handler is async, and a tick can arrive while an earlier destination check is
        // still awaiting. _destinationChecking stops those checks from piling up.
        _statusTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(5),
            System.Windows.Threading.DispatcherPriority.Background,
            async (_, _) =>
            {
                UpdateConnection();
                UpdateAccess();
                // The destination is rechecked only while a preview is open, nothing is busy and
                // no check is already in progress. This way the map lookup is not repeated every
                // five seconds when there is nothing to import.
                if (_previewLayers.Count > 0 && !Busy && !_destinationChecking)
                    await RefreshDestinationAsync();
            },
            System.Windows.Application.Current.Dispatcher);
        _statusTimer.Start();

        // The filters are set on the default views, which are the same views the bound lists
        // display. VisibleCount, SelectFirstProject and SelectVisibleCommand therefore see exactly
        // what the user sees. Each filter matches the search text against several fields joined
        // with spaces.
        System.Windows.Data.CollectionViewSource.GetDefaultView(Projects).Filter = item =>
            item is ProjectChoice project &&
            SearchText.Matches(project.Title + " " + project.Name, ProjectSearch);
        System.Windows.Data.CollectionViewSource.GetDefaultView(ProjectFiles).Filter = item =>
            item is RemoteSource file && SearchText.Matches(file.Name + " " + file.Badge, FileSearch);
        System.Windows.Data.CollectionViewSource.GetDefaultView(Layers).Filter = item =>
            item is LayerChoice layer &&
            SearchText.Matches(layer.Name + " " + layer.KindLabel + " " + layer.ProjectName, LayerSearch);

        // Command wraps the action in RunAsync and adds a !Busy check to the extra condition, so
        // every command built this way is disabled during any running operation.
        RefreshCommand = Command(RefreshAsync, () => IsAuthenticated);
        ToggleRegisterCommand = new PaneCommand(() =>
        {
            ShowRegister = !ShowRegister;
            return Task.CompletedTask;
        }, () => !Busy);
        // Enabled only after a login or registration has recorded an address that still needs
        // activation. A successful login clears that address again.
        ResendVerificationCommand = Command(async () =>
        {
            await _runtime.Cloud.ResendVerificationAsync(_verificationEmail);
            SetStatus("Te reenviamos el correo de activación a " + _verificationEmail + ".");
        }, () => ShowVerificationSent);
        GetAppCommand = new PaneCommand(() =>
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(PlayStoreUrl)
            { UseShellExecute = true });
            return Task.CompletedTask;
        }, () => true);
        BrowseCommand = Command(BrowseAsync);
        ImportSelectedCommand = Command(ImportSelectedAsync, () => HasDestination && SelectedLayerCount > 0);
        // Built without Command on purpose. The import runs inside RunAsync with Busy set to true,
        // and Command's !Busy check would disable Stop for exactly the time it is needed.
        // Cancelling only signals the token; the layer being loaded still finishes.
        StopImportCommand = new PaneCommand(() =>
        {
            _importCancel?.Cancel();
            SetStatus("Deteniendo la carga: termina la capa en curso y no carga ninguna más…");
            // Forces WPF to re-query can-execute right away, so the Stop button disables as soon
            // as cancellation is requested instead of waiting for the next input event.
            CommandManager.InvalidateRequerySuggested();
            return Task.CompletedTask;
        }, () => Importing && _importCancel is { IsCancellationRequested: false });
        // Clears every layer, including those hidden by the layer search. SelectVisibleCommand, by
        // contrast, touches only visible ones.
        ClearSelectionCommand = Command(() =>
        {
            foreach (var layer in Layers)
                layer.IsSelected = false;
            return Task.CompletedTask;
        }, () => SelectedLayerCount > 0);
        // Local data is cleared before the server sign-out is awaited. The lists disappear at
        // once, and any load still in flight finds a new access generation and discards its
        // result.
        SignOutCommand = Command(async () =>
        {
            SetStatus("Cerrando sesión…");
            InvalidateAccountData();
            await _runtime.Cloud.SignOutAsync();
            UpdateAccount();
            SetStatus("Sesión cerrada. Inicia sesión con tu cuenta ZallaNor para ver tus proyectos; un archivo local se abre sin cuenta.");
        }, () => IsAuthenticated);
        // Restarts the runtime's local listener and refreshes the connection texts immediately;
        // the timer keeps them current afterwards.
        ReconnectCommand = Command(() =>
        {
            _runtime.Start();
            UpdateConnection();
            return Task.CompletedTask;
        });
        OpenActivityCommand = new PaneCommand(() =>
        {
            OpenActivity();
            return Task.CompletedTask;
        }, () => true);
        // Receives the clicked RemoteSource as its parameter. It is not wrapped in Command because
        // DeleteSourcesAsync first shows a confirmation dialog and then enters RunAsync itself.
        DeleteSourceCommand = new ParameterCommand(parameter =>
                parameter is RemoteSource source && source.CanDelete
                    ? DeleteSourcesAsync(new[] { source })
                    : Task.CompletedTask,
            parameter => !Busy && IsAuthenticated && parameter is RemoteSource source && source.CanDelete);
        // Deletes every transfer-kind file of the current project behind a single confirmation. It
        // is shown only when there are at least two such files.
        DeleteTransfersCommand = new PaneCommand(() =>
                DeleteSourcesAsync(ProjectFiles.Where(source => source.Kind == "transfer").ToArray()),
            () => !Busy && ShowDeleteTransfers);
        // ToArray takes a snapshot of the filtered view before any IsSelected change fires
        // SelectionChanged. Only layers that pass the current LayerSearch are marked.
        SelectVisibleCommand = new PaneCommand(() =>
        {
            foreach (var layer in System.Windows.Data.CollectionViewSource.GetDefaultView(Layers).Cast<LayerChoice>().ToArray())
                layer.IsSelected = true;
            return Task.CompletedTask;
        }, () => !Busy && Layers.Count > 0);

        // The startup task is not awaited, because the constructor cannot await. RunAsync catches
        // its errors and reports them in Status, and its Busy flag disables the commands until the
        // session check finishes.
        _ = RunAsync(async () =>
        {
            try
            {
                _runtime.Start();
                await _runtime.EnsureCloudSessionAsync();
                UpdateAccount();
                if (IsAuthenticated)
                {
                    await RefreshAsync();
                }
                else
                {
                    SetStatus("Inicia sesión con tu cuenta ZallaNor (es gratis) para ver tus proyectos, o abre un archivo local.");
                }
            }
            finally
            {
                // This runs even when the session check throws, so the login form can still
                // appear. The exception then continues to RunAsync, which reports it.
                _initializing = false;
                NotifyPropertyChanged(nameof(ShowLogin));
                UpdateConnection();
            }
        });
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Account => _runtime.Cloud.Email ?? "";
    public string LocalPath { get => _localPath; private set => SetProperty(ref _localPath, value); }
    public string PreviewTitle { get => _previewTitle; private set => SetProperty(ref _previewTitle, value); }
    public string PreviewBadge { get => _previewBadge; private set => SetProperty(ref _previewBadge, value); }
    public bool IsAuthenticated => _runtime.Cloud.IsSignedIn;
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }
    public string OrganizationName
    {
        get => _organizationName;
        set => SetProperty(ref _organizationName, value);
    }
    /// <summary>
    /// Becomes true as soon as login or registration records an address that needs activation, and
    /// stays true until a later successful login clears it.
    /// </summary>
    public bool ShowVerificationSent => _verificationEmail.Length > 0;
    public string VerificationSentText =>
        "Te enviamos un correo a " + _verificationEmail + ". Ábrelo y pulsa el " +
        "enlace para activar tu cuenta; después inicia sesión aquí. Si no aparece, " +
        "mira en el correo no deseado.";
    public bool ShowRegister
    {
        get => _showRegister;
        private set
        {
            // SetProperty returns true only when the value actually changed, so the three login
            // texts are re-announced once for each toggle.
            if (SetProperty(ref _showRegister, value))
                NotifyLoginTexts();
        }
    }
    public string LoginHeading => ShowRegister ? "Crea tu cuenta gratis" : "Abre tus proyectos";
    public string LoginIntro => ShowRegister
        ? "Con una cuenta ZallaNor gratuita usas todo el complemento: tus proyectos " +
          "en la nube, tus archivos y Claude."
        : "Inicia sesión con tu cuenta ZallaNor. El complemento es gratis para todas " +
          "las cuentas.";
    public string ToggleRegisterText => ShowRegister
        ? "Ya tengo cuenta · Iniciar sesión"
        : "¿No tienes cuenta? Créala gratis";
    /// <summary>
    /// Hidden during startup so the form does not flash before the saved session has been restored.
    /// </summary>
    public bool ShowLogin => !IsAuthenticated && !_initializing;
    public bool ShowOrganizationSelector => IsAuthenticated && Organizations.Count > 1;
    public bool ShowProjectsEmpty => IsAuthenticated && !Busy && Projects.Count == 0;
    public bool ShowFiles => IsAuthenticated && SelectedProject is not null;
    public bool ShowLayers => Layers.Count > 0;
    public bool ShowPreview => _previewLayers.Count > 0;
    public bool ShowFileProjectSelector => FileProjects.Count > 1;
    public bool ShowChooseFileProject => ShowFileProjectSelector && SelectedFileProject is null;
    public bool IsIdle => !Busy;
    public bool ConnectionReady => _runtime.IsListening;
    public string ConnectionText => ConnectionReady ? "Puente local listo" : "Preparando conexión";
    public string ConnectionDetail => _runtime.LastClientSeen is { } seen
        ? $"Último cliente MCP: {seen:HH:mm:ss}"
        : "Esperando a Claude";
    public string RuntimeStatus => _runtime.Status;
    public string InstalledVersion => "Complemento " + _runtime.Updates.CurrentVersion;
    public string UpdateStatus => _runtime.Updates.Status;

    /// <summary>
    /// The setter starts the change without awaiting it. The getter keeps reporting the runtime's
    /// value until ChangeMcpCatalogAsync raises the notification, so a toggle whose change failed
    /// snaps back to the stored state.
    /// </summary>
    public bool FullMcpCatalog
    {
        get => _runtime.FullMcpCatalog;
        set
        {
            if (value != _runtime.FullMcpCatalog)
                _ = ChangeMcpCatalogAsync(value);
        }
    }

    /// <summary>
    /// Notifies after both success and failure, so the checkbox and the summary always show what
    /// the runtime holds.
    /// </summary>
    private async Task ChangeMcpCatalogAsync(bool full)
    {
        try
        {
            await _runtime.SetMcpCatalogAsync(full);
        }
        catch (Exception exception)
        {
            SetStatus("No se pudo cambiar el modo del catálogo: " + exception.Message, error: true);
        }
        NotifyPropertyChanged(nameof(FullMcpCatalog));
        NotifyPropertyChanged(nameof(ClaudeSummary));
    }

    /// <summary>
    /// Turning modify off also turns code off, because value &amp;&amp; Code is false. Turning it
    /// on keeps whatever code setting was stored before.
    /// </summary>
    public bool ClaudeCanModify
    {
        get => _runtime.ClaudePermissions.Modify;
        set => ChangeClaudePermissions(value, value && _runtime.ClaudePermissions.Code);
    }

    /// <summary>
    /// Code only counts when modify is also on. Setting it to true forces modify on: with modify
    /// false, the call becomes (false || true, true), which is (true, true). Setting it to false
    /// leaves modify as it was.
    /// </summary>
    public bool ClaudeCanRunCode
    {
        get => _runtime.ClaudePermissions.Modify && _runtime.ClaudePermissions.Code;
        set => ChangeClaudePermissions(_runtime.ClaudePermissions.Modify || value, value);
    }

    /// <summary>
    /// Notifies all three properties whether or not saving succeeded, so both toggles and the
    /// summary read back the values the runtime actually kept.
    /// </summary>
    private void ChangeClaudePermissions(bool modify, bool code)
    {
        try
        {
            _runtime.SetClaudePermissions(modify, code);
            SetStatus(modify
                ? code
                    ? "Claude puede consultar, revisar y cambiar el proyecto, también con código Python."
                    : "Claude puede cambiar el proyecto con las herramientas de ZallaNor, sin ejecutar código Python."
                : "Modo solo lectura: Claude puede consultar, revisar diseños y exportar, pero no cambiar el proyecto ni los datos.");
        }
        catch (Exception exception)
        {
            SetStatus("No se pudieron guardar los permisos de Claude: " + exception.Message, error: true);
        }
        NotifyPropertyChanged(nameof(ClaudeCanModify));
        NotifyPropertyChanged(nameof(ClaudeCanRunCode));
        NotifyPropertyChanged(nameof(ClaudeSummary));
    }

    public ICommand OpenActivityCommand { get; }

    /// <summary>
    /// If the log file does not exist, the code treats that as "no changes recorded yet" rather
    /// than as an error. The path is passed in quotes so paths containing spaces reach the editor
    /// as one argument.
    /// </summary>
    private void OpenActivity()
    {
        if (!File.Exists(_runtime.ActivityLogPath))
        {
            SetStatus("Claude todavía no ha hecho cambios en este equipo.");
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe",
                "\"" + _runtime.ActivityLogPath + "\"") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetStatus("No se pudo abrir el registro de actividad: " + exception.Message, error: true);
        }
    }
    public bool ShowRuntimeStatus => !string.IsNullOrWhiteSpace(RuntimeStatus);
    public bool ShowReconnect => !ConnectionReady && !Busy;
    /// <summary>
    /// With a search active it shows the visible count over the total, for example "3 de 12
    /// proyectos". Otherwise it uses singular forms for exactly one project and plural forms for
    /// any other count, including zero.
    /// </summary>
    public string ProjectCountText => SearchText.IsActive(ProjectSearch)
        ? $"{VisibleCount(Projects)} de {Projects.Count} proyectos"
        : $"{Projects.Count} proyecto{(Projects.Count == 1 ? "" : "s")} disponible{(Projects.Count == 1 ? "" : "s")}";

    /// <summary>
    /// Null is stored as an empty string. SelectedProject is notified again after filtering so that
    /// bound controls read back the selection that _refreshingFilter preserved.
    /// </summary>
    public string ProjectSearch
    {
        get => _projectSearch;
        set => ChangeSearch(ref _projectSearch, value ?? "", nameof(ProjectSearch), Projects, () =>
        {
            NotifyPropertyChanged(nameof(ProjectCountText));
            NotifyPropertyChanged(nameof(ShowProjectsNoMatch));
            NotifyPropertyChanged(nameof(SelectedProject));
        });
    }

    public string FileSearch
    {
        get => _fileSearch;
        set => ChangeSearch(ref _fileSearch, value ?? "", nameof(FileSearch), ProjectFiles, () =>
        {
            NotifyPropertyChanged(nameof(ShowFilesNoMatch));
            NotifyPropertyChanged(nameof(SelectedSource));
        });
    }

    /// <summary>
    /// Changing the layer search changes how many selected layers are hidden, so SelectionChanged
    /// runs to refresh SelectionSummary.
    /// </summary>
    public string LayerSearch
    {
        get => _layerSearch;
        set => ChangeSearch(ref _layerSearch, value ?? "", nameof(LayerSearch), Layers, () =>
        {
            NotifyPropertyChanged(nameof(ShowLayersNoMatch));
            NotifyPropertyChanged(nameof(LayerCountText));
            SelectionChanged();
        });
    }

    public bool ShowProjectSearch => IsAuthenticated && Projects.Count > 0;
    /// <summary>
    /// The file and layer search boxes appear only once a list holds more than four items.
    /// </summary>
    public bool ShowFileSearch => ProjectFiles.Count > 4;
    public bool ShowLayerSearch => Layers.Count > 4;
    public bool ShowProjectsNoMatch => IsAuthenticated && Projects.Count > 0 && VisibleCount(Projects) == 0;
    public bool ShowFilesNoMatch => ProjectFiles.Count > 0 && VisibleCount(ProjectFiles) == 0;
    public bool ShowLayersNoMatch => Layers.Count > 0 && VisibleCount(Layers) == 0;
    public string ProjectsNoMatchText => "Ningún proyecto coincide con «" + ProjectSearch.Trim() + "». " +
        "Prueba con otra palabra o bórrala con Esc.";
    public string FilesNoMatchText => "Ningún archivo coincide con «" + FileSearch.Trim() + "».";
    public string LayersNoMatchText => "Ninguna capa coincide con «" + LayerSearch.Trim() + "».";

    public string SelectVisibleText => SearchText.IsActive(LayerSearch)
        ? "Marcar las visibles"
        : "Marcar todas";

    public bool ShowClaudeOptions
    {
        get => _showClaudeOptions;
        set => SetProperty(ref _showClaudeOptions, value);
    }

    public string ClaudeSummary =>
        (ClaudeCanModify ? ClaudeCanRunCode ? "Puede modificar y usar Python" : "Puede modificar, sin Python" : "Solo consulta") +
        (FullMcpCatalog ? " · catálogo completo" : "");

    /// <summary>
    /// Counts the items that pass the view's filter by enumerating the default view. This costs one
    /// pass over the view on each call.
    /// </summary>
    private static int VisibleCount(System.Collections.IEnumerable items) =>
        System.Windows.Data.CollectionViewSource.GetDefaultView(items).Cast<object>().Count();

    /// <summary>
    /// Does nothing when the text is unchanged. Otherwise it stores the text and refreshes the view
    /// while _refreshingFilter is set; the finally block resets the flag even if a filter throws.
    /// It then notifies the texts that depend on any search, and finally runs the caller's
    /// list-specific notifications.
    /// </summary>
    private void ChangeSearch<T>(ref string field, string value, string property,
        ObservableCollection<T> items, Action after)
    {
        if (field == value)
            return;
        SetProperty(ref field, value, property);
        _refreshingFilter = true;
        try
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(items).Refresh();
        }
        finally
        {
            _refreshingFilter = false;
        }
        NotifyPropertyChanged(nameof(ProjectsNoMatchText));
        NotifyPropertyChanged(nameof(FilesNoMatchText));
        NotifyPropertyChanged(nameof(LayersNoMatchText));
        NotifyPropertyChanged(nameof(SelectVisibleText));
        after();
    }

    /// <summary>
    /// Picks the first project in filtered, displayed order, not in collection order. Nothing
    /// happens while Busy or when no project matches.
    /// </summary>
    public void SelectFirstProject()
    {
        if (Busy) return;
        var first = System.Windows.Data.CollectionViewSource.GetDefaultView(Projects)
            .Cast<ProjectChoice>().FirstOrDefault();
        if (first is not null) SelectedProject = first;
    }

    public void SelectFirstFile()
    {
        if (Busy) return;
        var first = System.Windows.Data.CollectionViewSource.GetDefaultView(ProjectFiles)
            .Cast<RemoteSource>().FirstOrDefault();
        if (first is not null) SelectedSource = first;
    }

    public string FilesHeading => SelectedProject?.Title ?? "Archivos del proyecto";
    public string LayerCountText => SearchText.IsActive(LayerSearch)
        ? $"{VisibleCount(Layers)} de {Layers.Count} capas"
        : $"{Layers.Count} capa{(Layers.Count == 1 ? "" : "s")} disponible{(Layers.Count == 1 ? "" : "s")}";
    /// <summary>
    /// Counts across all layers, including any hidden by the layer search.
    /// </summary>
    public int SelectedLayerCount => Layers.Count(layer => layer.IsSelected);

    /// <summary>
    /// For example, with 5 of 20 layers selected and a search that shows 3 of those 5, hidden is 5
    /// − 3 = 2, giving "5 seleccionadas de 20 (2 fuera de la búsqueda)". With no search, only the
    /// first part is returned.
    /// </summary>
    public string SelectionSummary
    {
        get
        {
            var all = $"{SelectedLayerCount} seleccionadas de {Layers.Count}";
            if (!SearchText.IsActive(LayerSearch))
                return all;
            var hidden = SelectedLayerCount - System.Windows.Data.CollectionViewSource.GetDefaultView(Layers)
                .Cast<LayerChoice>().Count(layer => layer.IsSelected);
            return hidden > 0 ? all + $" ({hidden} fuera de la búsqueda)" : all;
        }
    }

    public bool CopyExisting
    {
        get => _copyExisting;
        set => SetProperty(ref _copyExisting, value);
    }

    public string DestinationMap => string.IsNullOrWhiteSpace(_destination?.MapName)
        ? "Abre un mapa de ArcGIS Pro"
        : _destination!.MapName;

    public string DestinationProject => string.IsNullOrWhiteSpace(_destination?.ProjectPath)
        ? "Proyecto sin guardar"
        : _destination!.ProjectPath;

    public string DestinationGeodatabase => _destination?.GeodatabasePath ?? "";
    /// <summary>
    /// A map name is required; ImportSelectedCommand stays disabled without one, and
    /// ImportSelectedAsync checks again after refreshing.
    /// </summary>
    public bool HasDestination => !string.IsNullOrWhiteSpace(_destination?.MapName);
    public bool ShowDestination => _previewLayers.Count > 0;
    public bool HasError
    {
        get => _hasError;
        private set
        {
            SetProperty(ref _hasError, value);
            NotifyPropertyChanged(nameof(StatusIcon));
        }
    }
    /// <summary>
    /// Busy takes priority over an error, so the icon shows work in progress even when the previous
    /// status was an error.
    /// </summary>
    public string StatusIcon => Busy ? "…" : HasError ? "!" : "✓";

    /// <summary>
    /// Changing the project chosen inside a file rebuilds Layers through ApplyProjectFilter.
    /// Because new LayerChoice objects are created, earlier checkmarks are lost.
    /// </summary>
    public string? SelectedFileProject
    {
        get => _selectedFileProject;
        set
        {
            if (_selectedFileProject == value)
                return;
            SetProperty(ref _selectedFileProject, value);
            ApplyProjectFilter();
        }
    }

    /// <summary>
    /// Re-queries every command after each change, since almost all of them include !Busy in their
    /// condition.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        private set
        {
            SetProperty(ref _busy, value);
            NotifyPropertyChanged(nameof(IsIdle));
            NotifyPropertyChanged(nameof(ShowProjectsEmpty));
            NotifyPropertyChanged(nameof(ShowReconnect));
            NotifyPropertyChanged(nameof(StatusIcon));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ObservableCollection<ProjectChoice> Projects { get; } = new();
    public ObservableCollection<RemoteSource> ProjectFiles { get; } = new();
    public ObservableCollection<LayerChoice> Layers { get; } = new();
    public ObservableCollection<string> FileProjects { get; } = new();
    public ObservableCollection<CloudOrganization> Organizations { get; } = new();

    /// <summary>
    /// Uses reference equality, and ignores a null that arrives while a filter refresh is running.
    /// The file search is reset by writing the field directly, which avoids ChangeSearch's refresh.
    /// The file list is then rebuilt from the project's Sources and the preview is cleared. Status
    /// is written only when idle, so a running operation keeps its own message.
    /// </summary>
    public ProjectChoice? SelectedProject
    {
        get => _selectedProject;
        set
        {
            if (ReferenceEquals(value, _selectedProject) || (value is null && _refreshingFilter))
                return;
            SetProperty(ref _selectedProject, value);
            _fileSearch = "";
            NotifyPropertyChanged(nameof(FileSearch));
            _selectedSource = null;
            NotifyPropertyChanged(nameof(SelectedSource));
            ProjectFiles.Clear();
            if (value is not null)
                foreach (var source in value.Sources)
                    ProjectFiles.Add(source);
            CollectionViewSource.GetDefaultView(ProjectFiles).Refresh();
            ClearLayers();
            NotifyPropertyChanged(nameof(ShowFiles));
            NotifyPropertyChanged(nameof(ShowDeleteTransfers));
            NotifyPropertyChanged(nameof(DeleteTransfersText));
            NotifyPropertyChanged(nameof(ShowFileSearch));
            NotifyPropertyChanged(nameof(ShowFilesNoMatch));
            NotifyPropertyChanged(nameof(FilesHeading));
            if (!Busy)
                SetStatus(value is null
                    ? "Selecciona un proyecto para ver sus archivos."
                    : "Elige un archivo para ver las capas que contiene.");
        }
    }

    /// <summary>
    /// While Busy, only clearing is accepted, so a new pick cannot start a second preview. A
    /// non-null pick starts PreviewRemoteAsync through RunAsync. The field is already set when that
    /// call returns early on Busy.
    /// </summary>
    public RemoteSource? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (ReferenceEquals(value, _selectedSource) || (Busy && value is not null) ||
                (value is null && _refreshingFilter))
                return;
            SetProperty(ref _selectedSource, value);
            if (value is not null)
                _ = RunAsync(() => PreviewRemoteAsync(value));
        }
    }

    /// <summary>
    /// Switches only when the chosen Id differs from the cloud session's current organization.
    /// UpdateAccount writes the field directly, which keeps this switch from running whenever the
    /// list is rebuilt.
    /// </summary>
    public CloudOrganization? SelectedOrganization
    {
        get => _selectedOrganization;
        set
        {
            if (ReferenceEquals(value, _selectedOrganization))
                return;
            SetProperty(ref _selectedOrganization, value);
            if (value is not null && IsAuthenticated && value.Id != _runtime.Cloud.OrganizationId)
                _ = RunAsync(async () =>
                {
                    SetStatus("Abriendo tus proyectos…");
                    InvalidateAccountData();
                    await _runtime.Cloud.SelectOrganizationAsync(value.Id);
                    await RefreshAsync();
                });
        }
    }

    public ICommand RefreshCommand { get; }
    public ICommand ToggleRegisterCommand { get; }
    public ICommand ResendVerificationCommand { get; }
    public ICommand GetAppCommand { get; }
    public ICommand BrowseCommand { get; }
    public ICommand ImportSelectedCommand { get; }
    public ICommand StopImportCommand { get; }
    /// <summary>
    /// ProgressIndeterminate is its inverse, so the progress bar shows a fractional value only
    /// during an import and an indeterminate one for other busy work.
    /// </summary>
    public bool Importing
    {
        get => _importing;
        private set
        {
            SetProperty(ref _importing, value);
            NotifyPropertyChanged(nameof(ProgressIndeterminate));
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public bool ProgressIndeterminate => !Importing;

    public double ImportFraction
    {
        get => _importFraction;
        private set => SetProperty(ref _importFraction, value);
    }
    public ICommand ClearSelectionCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand ReconnectCommand { get; }
    public ICommand SelectVisibleCommand { get; }
    public ICommand DeleteSourceCommand { get; }
    public ICommand DeleteTransfersCommand { get; }
    /// <summary>
    /// Counted by Kind. A single transfer is removed with the per-item delete; the bulk button
    /// needs two or more.
    /// </summary>
    public int TransferCount => ProjectFiles.Count(source => source.Kind == "transfer");
    public bool ShowDeleteTransfers => IsAuthenticated && TransferCount >= 2;
    public string DeleteTransfersText => $"Borrar las {TransferCount} transferencias del teléfono";

    private ICommand Command(Func<Task> action, Func<bool>? condition = null) =>
        new PaneCommand(() => RunAsync(action), () => !Busy && (condition?.Invoke() ?? true));

    /// <summary>
    /// RunAsync catches every exception into Status, so this method completes normally even when
    /// login fails. An unverified account records the address for resending and throws a clearer
    /// message, which RunAsync then shows.
    /// </summary>
    public async Task LoginAsync(string password)
    {
        await RunAsync(async () =>
        {
            SetStatus("Abriendo tu cuenta…");
            InvalidateAccountData();
            try
            {
                await _runtime.Cloud.LoginAsync(Email, password);
            }
            catch (CloudApiException exception)
                when (exception.Code == "EMAIL_NOT_VERIFIED")
            {
                SetVerificationEmail(Email.Trim());
                throw new InvalidOperationException(
                    "Tu cuenta todavía no está activada. Abre el correo que te enviamos y " +
                    "pulsa el enlace; si no lo encuentras, pulsa «Reenviar el correo».");
            }
            SetVerificationEmail("");
            ShowRegister = false;
            UpdateAccount();
            await RefreshAsync();
        });
    }

    /// <summary>
    /// Returns a flag because RunAsync swallows errors, and this flag is the only way a caller
    /// learns whether the account was created. Form problems are thrown before any network call.
    /// </summary>
    public async Task<bool> RegisterAsync(string password)
    {
        var created = false;
        await RunAsync(async () =>
        {
            var problem = AccountForm.Problem(DisplayName, OrganizationName, Email, password);
            if (problem is not null)
                throw new InvalidOperationException(problem);
            SetStatus("Creando tu cuenta…");
            await _runtime.Cloud.RegisterAsync(DisplayName,
                AccountForm.OrganizationOrName(DisplayName, OrganizationName), Email, password);
            SetVerificationEmail(Email.Trim());
            ShowRegister = false;
            created = true;
            SetStatus("Cuenta creada. Actívala con el correo que te enviamos y luego " +
                      "inicia sesión.");
        });
        return created;
    }

    private void SetVerificationEmail(string email)
    {
        _verificationEmail = email;
        NotifyPropertyChanged(nameof(ShowVerificationSent));
        NotifyPropertyChanged(nameof(VerificationSentText));
        CommandManager.InvalidateRequerySuggested();
    }

    private void NotifyLoginTexts()
    {
        NotifyPropertyChanged(nameof(LoginHeading));
        NotifyPropertyChanged(nameof(LoginIntro));
        NotifyPropertyChanged(nameof(ToggleRegisterText));
    }

    /// <summary>
    /// Reloads when the pane becomes visible, but only if signed in, idle, past startup and with no
    /// preview open (a refresh would clear the preview), and more than a minute after the last
    /// refresh.
    /// </summary>
    protected override void OnShow(bool isVisible)
    {
        base.OnShow(isVisible);
        if (isVisible && IsAuthenticated && !Busy && !_initializing &&
            _previewLayers.Count == 0 && DateTime.UtcNow - _lastRefreshUtc > TimeSpan.FromMinutes(1))
            _ = RunAsync(RefreshAsync);
    }

    /// <summary>
    /// Rebuilds the organization list from the session and selects the current one by writing the
    /// field directly, which bypasses the switching setter. RunAsync calls this after every
    /// operation, so a session that ends during an operation clears the account's data here; a local
    /// preview opened without an account stays.
    /// </summary>
    private void UpdateAccount()
    {
        Organizations.Clear();
        foreach (var organization in _runtime.Cloud.Organizations)
            Organizations.Add(organization);
        _selectedOrganization = Organizations.FirstOrDefault(item =>
            item.Id == _runtime.Cloud.OrganizationId);
        NotifyPropertyChanged(nameof(SelectedOrganization));
        NotifyPropertyChanged(nameof(Account));
        NotifyPropertyChanged(nameof(IsAuthenticated));
        NotifyPropertyChanged(nameof(ShowLogin));
        NotifyPropertyChanged(nameof(ShowOrganizationSelector));
        NotifyPropertyChanged(nameof(ShowProjectsEmpty));
        if (!IsAuthenticated && (Projects.Count > 0 || _downloadCache.Count > 0))
            ClearAccountData();
        UpdateAccess();
    }

    /// <summary>
    /// The generation is incremented before the data is cleared, so awaits already in flight see
    /// the change and discard their results.
    /// </summary>
    private void InvalidateAccountData()
    {
        _accessGeneration++;
        ClearAccountData();
        UpdateAccess();
    }

    /// <summary>
    /// Setting SelectedProject to null goes through the setter, which also clears the files and
    /// layers. The selected source is cleared through its field, which avoids starting a preview.
    /// </summary>
    private void ClearAccountData()
    {
        _downloadCache.Clear();
        Projects.Clear();
        SelectedProject = null;
        _selectedSource = null;
        ProjectFiles.Clear();
        ClearLayers();
        _destination = null;
        CopyExisting = false;
        NotifyPropertyChanged(nameof(SelectedSource));
        NotifyPropertyChanged(nameof(ProjectCountText));
        NotifyDestination();
    }

    /// <summary>
    /// The timer calls this every five seconds, so if the session ends outside any pane action, the
    /// data that is still shown is cleared within a tick, and the generation change stops pending
    /// loads.
    /// </summary>
    private void UpdateAccess()
    {
        if (!IsAuthenticated && (Projects.Count > 0 || _downloadCache.Count > 0))
        {
            _accessGeneration++;
            ClearAccountData();
        }
        NotifyPropertyChanged(nameof(ShowProjectsEmpty));
        NotifyPropertyChanged(nameof(ShowProjectSearch));
        NotifyPropertyChanged(nameof(ShowProjectsNoMatch));
        NotifyPropertyChanged(nameof(ShowFiles));
        NotifyPropertyChanged(nameof(ShowLayers));
        NotifyPropertyChanged(nameof(ShowPreview));
        NotifyDestination();
        CommandManager.InvalidateRequerySuggested();
    }

    private void UpdateConnection()
    {
        NotifyPropertyChanged(nameof(ConnectionReady));
        NotifyPropertyChanged(nameof(ConnectionText));
        NotifyPropertyChanged(nameof(ShowReconnect));
        NotifyPropertyChanged(nameof(ConnectionDetail));
        NotifyPropertyChanged(nameof(RuntimeStatus));
        NotifyPropertyChanged(nameof(UpdateStatus));
        NotifyPropertyChanged(nameof(ShowRuntimeStatus));
    }

    /// <summary>
    /// The three list calls run concurrently. WhenAll throws if any of them fails, and RunAsync
    /// then reports the error. The generation check after the await drops results if the account
    /// changed in the meantime.
    /// </summary>
    private async Task RefreshAsync()
    {
        await _runtime.EnsureSignedInAsync();
        _lastRefreshUtc = DateTime.UtcNow;
        UpdateAccess();
        var generation = _accessGeneration;
        SetStatus("Buscando tus proyectos…");
        var oldKey = SelectedProject?.Key;
        var cloudTask = _runtime.Cloud.ListProjectsAsync();
        var backupsTask = _runtime.Cloud.ListBackupsAsync();
        var filesTask = _runtime.Cloud.ListFilesAsync();
        await Task.WhenAll(cloudTask, backupsTask, filesTask);
        if (generation != _accessGeneration || !IsAuthenticated)
            return;
        // The tasks have already completed, so these awaits just unwrap the results.
        var cloudProjects = await cloudTask;
        var backups = await backupsTask;
        var files = await filesTask;
        // Each cloud project becomes one choice holding a single source for its cloud layers,
        // keyed "cloud:" plus its Id.
        var choices = cloudProjects
            .Select(project => new ProjectChoice("cloud:" + project.Id, project.Name, project.Id)
            {
                Sources = { new RemoteSource("cloud:" + project.Id, "Capas en la nube", "cloud", 0, project) }
            })
            .ToList();
        // Matching first tries the project Id. If that fails, it tries a case-insensitive name
        // match against choices that either have no Id, or when the source itself has none, and
        // only when exactly one choice matches. For example, a backup with Id p7 and the name
        // "Finca", where p7 is not a cloud project and there is one Id-less "Finca", joins that
        // choice, and the choice adopts p7. Otherwise a new choice is created.
        void AddSource(RemoteSource source, string? projectId, string? projectName)
        {
            var name = string.IsNullOrWhiteSpace(projectName) ? "Archivos sin proyecto" : projectName.Trim();
            var choice = string.IsNullOrWhiteSpace(projectId)
                ? null
                : choices.FirstOrDefault(item => item.ProjectId == projectId);
            var byName = choices
                .Where(item => string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase))
                .Where(item => string.IsNullOrWhiteSpace(projectId) || item.ProjectId is null)
                .ToArray();
            if (choice is null && byName.Length == 1)
                choice = byName[0];
            if (choice is null)
            {
                choice = new ProjectChoice(string.IsNullOrWhiteSpace(projectId) ? "name:" + name : "local:" + projectId, name)
                {
                    ProjectId = projectId
                };
                choices.Add(choice);
            }
            // ??= keeps the first Id a choice received; later sources do not overwrite it.
            if (!string.IsNullOrWhiteSpace(projectId))
                choice.ProjectId ??= projectId;
            choice.Sources.Add(source);
        }
        // Files that are also listed as backups are skipped, so the same item is not shown twice.
        // Only files flagged as layer files are added.
        var backupIds = backups.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var backup in backups)
            AddSource(new RemoteSource(backup.Id, backup.Name, "backup", backup.Size, backup),
                backup.SourceProjectId ?? backup.ProjectId, backup.ProjectName);
        foreach (var file in files)
            if (!backupIds.Contains(file.Id) && file.IsLayerFile)
                AddSource(new RemoteSource(file.Id, file.Name, file.IsTransferPackage ? "transfer" : "file",
                    file.Size, file), file.ProjectId, file.ProjectName);

        // Clearing the selection before clearing the list runs the setter's cleanup once and keeps
        // the selection from pointing at a removed item.
        SelectedProject = null;
        Projects.Clear();
        // IsUnnamed orders false before true, so unnamed groups sort last, and the rest are sorted
        // by name, ignoring case.
        foreach (var project in choices
            .OrderBy(item => item.IsUnnamed)
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            Projects.Add(project);
        UpdateAccount();
        NotifyPropertyChanged(nameof(ProjectCountText));
        NotifyPropertyChanged(nameof(ShowProjectSearch));
        NotifyPropertyChanged(nameof(ShowProjectsNoMatch));
        // Restores the previous selection by Key across the rebuild. If there is none, it picks
        // the only project when exactly one exists.
        SelectedProject = Projects.FirstOrDefault(project => project.Key == oldKey)
            ?? (Projects.Count == 1 ? Projects[0] : null);
        SetStatus(Projects.Count == 0
            ? "No hay proyectos guardados todavía. Sube un respaldo desde ZallaNor o abre un archivo local."
            : SelectedProject is null
                ? "Selecciona un proyecto para ver sus capas y archivos."
                : "Elige un archivo para ver las capas que contiene.");
    }

    /// <summary>
    /// The Busy check and the confirmation dialog come before RunAsync, so a declined dialog never
    /// sets Busy. The dialog defaults to No.
    /// </summary>
    private async Task DeleteSourcesAsync(IReadOnlyList<RemoteSource> sources)
    {
        if (sources.Count == 0 || Busy)
            return;
        var transfers = sources.Count(source => source.Kind == "transfer");
        // A single item is named directly; a set made only of transfers is described by the
        // current project's heading; any other mix is given as a count.
        var subject = sources.Count == 1
            ? (sources[0].Kind == "transfer" ? "la transferencia" : "el respaldo") +
              " «" + sources[0].Name + "»"
            : transfers == sources.Count
                ? $"las {sources.Count} transferencias del teléfono de «{FilesHeading}»"
                : $"estos {sources.Count} archivos";
        if (ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show(
                "¿Borrar " + subject + " de tu nube ZallaNor?\n\nNo se puede deshacer. " +
                "Tu teléfono conserva sus datos y las capas que ya cargaste en ArcGIS Pro " +
                "no cambian.",
                "Borrar de la nube", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
            != System.Windows.MessageBoxResult.Yes)
            return;
        await RunAsync(async () =>
        {
            await _runtime.EnsureSignedInAsync();
            var generation = _accessGeneration;
            var project = SelectedProject;
            var deleted = 0;
            var failed = new List<string>();
            // Deletes run one after another. A failure is recorded and the loop moves on, while an
            // item that is neither a backup nor a file is skipped and not counted.
            foreach (var source in sources)
            {
                SetStatus($"Borrando {deleted + failed.Count + 1} de {sources.Count}…");
                try
                {
                    if (source.Item is CloudBackup backup)
                        await _runtime.Cloud.DeleteBackupAsync(backup.Id);
                    else if (source.Item is CloudFile file)
                        await _runtime.Cloud.DeleteFileAsync(file.Id);
                    else
                        continue;
                }
                catch (CloudApiException exception)
                    when (exception.StatusCode == 404 && source.Kind == "transfer")
                {
                    failed.Add(source.Name + ": el servidor todavía no permite borrar " +
                               "transferencias o ya no existe.");
                    continue;
                }
                catch (Exception exception)
                    when (exception is CloudApiException or HttpRequestException or TaskCanceledException)
                {
                    failed.Add(source.Name + ": " + exception.Message);
                    continue;
                }
                // Checked after each successful delete. After an account change the method returns
                // without touching the new session's lists or writing a summary.
                if (generation != _accessGeneration)
                    return;  // todo cambió: no se tocan los archivos de la sesión nueva
                deleted++;
                _downloadCache.Remove(source.Id);
                // The source is also removed from the project's own Sources, so reselecting the
                // project does not bring it back.
                project?.Sources.Remove(source);
                ProjectFiles.Remove(source);
                if (ReferenceEquals(_selectedSource, source))
                {
                    _selectedSource = null;
                    NotifyPropertyChanged(nameof(SelectedSource));
                    ClearLayers();
                }
            }
            // A project left without sources is removed, and the selection is cleared.
            if (project is not null && project.Sources.Count == 0)
            {
                Projects.Remove(project);
                SelectedProject = null;
                NotifyPropertyChanged(nameof(ProjectCountText));
            }
            NotifyPropertyChanged(nameof(ShowDeleteTransfers));
            NotifyPropertyChanged(nameof(DeleteTransfersText));
            NotifyPropertyChanged(nameof(ShowFileSearch));
            NotifyPropertyChanged(nameof(ShowFilesNoMatch));
            // For example, 2 deleted and 1 failed gives "Se borraron 2 archivos de la nube. 1 no
            // se pudieron borrar: …". At most three failure texts are appended.
            var message = deleted == 1
                ? "Se borró 1 archivo de la nube."
                : $"Se borraron {deleted} archivos de la nube.";
            if (failed.Count > 0)
                message += $" {failed.Count} no se pudieron borrar: " +
                           string.Join(" ", failed.Take(3));
            SetStatus(message, error: failed.Count > 0);
        });
    }

    /// <summary>
    /// ClearLayers increments the layer generation before it is captured, so this preview owns the
    /// new value, and any later preview or filter makes it stop. Cloud projects are read by the
    /// runtime; other sources are downloaded, or taken from the cache, and then unpacked. The
    /// project name is passed on so the matching project inside the file can be preselected.
    /// </summary>
    private async Task PreviewRemoteAsync(RemoteSource source)
    {
        await _runtime.EnsureSignedInAsync();
        var generation = _accessGeneration;
        var projectName = SelectedProject?.Name;
        ClearLayers();
        var layerGeneration = _layerGeneration;
        PreviewTitle = source.Name;
        PreviewBadge = source.Badge;
        IReadOnlyList<LayerSource> sources;
        if (source.Item is CloudProject project)
        {
            SetStatus("Leyendo las capas de " + project.Name + "…");
            sources = await _runtime.PreviewProjectAsync(project.Id);
        }
        else
        {
            SetStatus("Preparando " + source.Name + "…");
            if (!_downloadCache.TryGetValue(source.Id, out var localPath) ||
                !File.Exists(localPath))
            {
                localPath = source.Item switch
                {
                    CloudBackup backup => await _runtime.Cloud.DownloadBackupAsync(
                        backup, _runtime.DownloadsDirectory),
                    CloudFile file => await _runtime.Cloud.DownloadFileAsync(
                        file, _runtime.DownloadsDirectory),
                    _ => throw new InvalidOperationException("Este archivo no se puede abrir.")
                };
                // Checked before caching, so a download that finished after a sign-out or a newer
                // pick is not recorded.
                if (generation != _accessGeneration || layerGeneration != _layerGeneration ||
                    !IsAuthenticated)
                    return;
                _downloadCache[source.Id] = localPath;
            }
            LocalPath = localPath;
            SetStatus("Leyendo las capas del archivo…");
            sources = await ZallaNorPackage.ExtractAsync(localPath, _runtime.DownloadsDirectory);
        }
        if (generation != _accessGeneration || layerGeneration != _layerGeneration ||
            !IsAuthenticated)
            return;
        await SetLayersAsync(sources, projectName);
    }

    /// <summary>
    /// Works without an account. The selected source is cleared through its field, which avoids
    /// starting a remote preview. Both generations still guard the result against a sign-out or a
    /// newer preview during extraction.
    /// </summary>
    private async Task BrowseAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Abrir capas o un paquete ZallaNor",
            Filter = "ZallaNor y capas GIS|*.zip;*.dason;*.json;*.geojson;*.shp;*.kml;*.kmz;*.gpkg;*.tif;*.tiff;*.asc;*.lyrx|" +
                     "Todos los archivos|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
            return;
        var generation = _accessGeneration;
        _selectedSource = null;
        NotifyPropertyChanged(nameof(SelectedSource));
        LocalPath = dialog.FileName;
        ClearLayers();
        var layerGeneration = _layerGeneration;
        PreviewTitle = Path.GetFileName(dialog.FileName);
        PreviewBadge = "Archivo local";
        SetStatus("Leyendo las capas del archivo…");
        var sources = await ZallaNorPackage.ExtractAsync(LocalPath, _runtime.DownloadsDirectory);
        if (generation != _accessGeneration || layerGeneration != _layerGeneration)
            return;
        await SetLayersAsync(sources);
    }

    /// <summary>
    /// Incrementing the generation makes pending previews and already-imported checks discard their
    /// results. The layer search is reset through its field, without running ChangeSearch.
    /// </summary>
    private void ClearLayers()
    {
        _layerGeneration++;
        CopyExisting = false;
        Layers.Clear();
        _layerSearch = "";
        NotifyPropertyChanged(nameof(LayerSearch));
        CollectionViewSource.GetDefaultView(Layers).Refresh();
        _previewLayers = Array.Empty<LayerSource>();
        FileProjects.Clear();
        _selectedFileProject = null;
        PreviewTitle = "";
        PreviewBadge = "";
        SelectionChanged();
        NotifyPropertyChanged(nameof(ShowLayers));
        NotifyPropertyChanged(nameof(ShowPreview));
        NotifyPropertyChanged(nameof(ShowFileProjectSelector));
        NotifyPropertyChanged(nameof(ShowChooseFileProject));
        NotifyPropertyChanged(nameof(SelectedFileProject));
        NotifyPropertyChanged(nameof(LayerCountText));
        NotifyPropertyChanged(nameof(ShowDestination));
    }

    private static string SourceProjectName(LayerSource source)
        => string.IsNullOrWhiteSpace(source.ProjectName) ? "Sin proyecto" : source.ProjectName.Trim();

    /// <summary>
    /// Lists the distinct project names inside the file, ignoring case. One name is selected
    /// automatically; otherwise the name matching preferredProject is selected, or none. For
    /// example, with "Norte" and "Sur" and a preferred "sur", "Sur" is selected; with no match the
    /// user has to choose.
    /// </summary>
    private async Task SetLayersAsync(IReadOnlyList<LayerSource> sources, string? preferredProject = null)
    {
        _previewLayers = sources;
        FileProjects.Clear();
        foreach (var project in sources
            .Select(SourceProjectName)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
            FileProjects.Add(project);
        _selectedFileProject = FileProjects.Count == 1
            ? FileProjects[0]
            : FileProjects.FirstOrDefault(name => string.Equals(
                name, preferredProject, StringComparison.CurrentCultureIgnoreCase));
        NotifyPropertyChanged(nameof(SelectedFileProject));
        NotifyPropertyChanged(nameof(ShowPreview));
        NotifyPropertyChanged(nameof(ShowFileProjectSelector));
        ApplyProjectFilter();
        await RefreshDestinationAsync();
    }

    /// <summary>
    /// Rebuilds Layers from _previewLayers for the selected file project; with none selected, the
    /// list is empty. The already-imported check is started without awaiting, using a snapshot and
    /// the new generation, so a later rebuild makes its result stale.
    /// </summary>
    private void ApplyProjectFilter()
    {
        var generation = ++_layerGeneration;
        Layers.Clear();
        var visible = SelectedFileProject is null
            ? Array.Empty<LayerSource>()
            : _previewLayers.Where(source => string.Equals(
                SourceProjectName(source), SelectedFileProject, StringComparison.CurrentCultureIgnoreCase));
        foreach (var source in visible)
            Layers.Add(new LayerChoice(source, SelectionChanged));
        SelectionChanged();
        NotifyPropertyChanged(nameof(ShowLayers));
        NotifyPropertyChanged(nameof(ShowLayersNoMatch));
        NotifyPropertyChanged(nameof(ShowChooseFileProject));
        NotifyPropertyChanged(nameof(LayerCountText));
        SetStatus(_previewLayers.Count == 0
            ? "Este archivo no contiene capas que se puedan cargar."
            : ShowChooseFileProject
                ? "Elige el proyecto del archivo para ver sus capas."
                : "Marca las capas que quieres cargar en el mapa.");
        NotifyPropertyChanged(nameof(ShowDestination));
        _ = CheckExistingLayersAsync(Layers.ToArray(), generation);
    }

    private void NotifyDestination()
    {
        NotifyPropertyChanged(nameof(DestinationMap));
        NotifyPropertyChanged(nameof(DestinationProject));
        NotifyPropertyChanged(nameof(DestinationGeodatabase));
        NotifyPropertyChanged(nameof(HasDestination));
        NotifyPropertyChanged(nameof(ShowDestination));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The flag stops overlapping checks from the timer and from imports. When the destination
    /// differs from the previous one, the visible layers are checked again against the new map
    /// under a fresh layer generation. Errors are logged only, without changing Status.
    /// </summary>
    private async Task RefreshDestinationAsync()
    {
        if (_destinationChecking)
            return;
        _destinationChecking = true;
        var generation = _accessGeneration;
        try
        {
            var destination = await ArcGisImporter.GetDestinationAsync();
            if (generation != _accessGeneration)
                return;
            var changed = _destination != destination;
            _destination = destination;
            NotifyDestination();
            if (changed)
            {
                var visible = Layers.ToArray();
                var layerGeneration = ++_layerGeneration;
                await CheckExistingLayersAsync(visible, layerGeneration);
            }
        }
        catch (Exception exception)
        {
            _runtime.Log("Destino del panel: " + exception.Message);
        }
        finally
        {
            _destinationChecking = false;
        }
    }

    /// <summary>
    /// States come back aligned by index with the layers passed in. Only layers that are still in
    /// Layers are updated, and the whole result is dropped if the generation moved during the
    /// await.
    /// </summary>
    private async Task CheckExistingLayersAsync(LayerChoice[] layers, long generation)
    {
        if (layers.Length == 0 || generation != _layerGeneration)
            return;
        try
        {
            var states = await ArcGisImporter.AlreadyImportedAsync(layers.Select(layer => layer.Source).ToArray());
            if (generation != _layerGeneration)
                return;
            for (var index = 0; index < layers.Length; index++)
                if (Layers.Contains(layers[index]))
                    layers[index].AlreadyImported = states[index];
        }
        catch (Exception exception)
        {
            _runtime.Log("Comprobar capas: " + exception.Message);
        }
    }

    private void SelectionChanged()
    {
        NotifyPropertyChanged(nameof(ShowLayerSearch));
        NotifyPropertyChanged(nameof(SelectedLayerCount));
        NotifyPropertyChanged(nameof(SelectionSummary));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// This runs inside RunAsync, so Busy is true throughout and only StopImportCommand remains
    /// usable. The destination is refreshed first, and if no map is open the thrown message ends up
    /// in Status.
    /// </summary>
    private async Task ImportSelectedAsync()
    {
        var selected = Layers.Where(layer => layer.IsSelected).ToArray();
        if (selected.Length == 0)
            return;
        await RefreshDestinationAsync();
        if (!HasDestination)
            throw new InvalidOperationException("Abre un mapa de ArcGIS Pro antes de cargar las capas.");
        var mapName = _destination!.MapName;
        SetStatus($"Cargando {selected.Length} capas en «{mapName}»…");
        // The token source is disposed when the method returns. _importCancel is set to null in
        // the finally block before that, so Stop cannot reach a disposed source.
        using var cancel = new CancellationTokenSource();
        _importCancel = cancel;
        ImportFraction = 0;
        Importing = true;
        (ImportDestination Destination, IReadOnlyList<JsonElement> Steps, bool Cancelled) result;
        try
        {
            // The Progress instance is created on the UI thread, so its callbacks run there.
            // Reports that arrive after Importing turns false are ignored. For example, Done 3 of
            // Total 8 gives a fraction of 0.375 and the status "Cargando 4 de 8"; a Total of 0
            // shows as complete.
            var stepProgress = new Progress<ImportProgress>(step =>
            {
                if (!Importing)
                    return;
                ImportFraction = step.Total == 0 ? 1 : (double)step.Done / step.Total;
                if (step.Current is not null && !cancel.IsCancellationRequested)
                    SetStatus($"Cargando {step.Done + 1} de {step.Total} en «{mapName}»: {step.Current}…");
            });
            // With CopyExisting, layers already in the map are replaced; otherwise they are
            // skipped and counted as skipped.
            result = await _runtime.ImportBatchAsync(
                selected.Select(layer => layer.Source).ToArray(),
                CopyExisting ? DuplicateImportBehavior.ReplaceExisting : DuplicateImportBehavior.Skip,
                stepProgress, cancel.Token);
        }
        finally
        {
            Importing = false;
            _importCancel = null;
        }
        var steps = result.Steps;
        var imported = 0;
        var skipped = 0;
        var stopped = 0;
        var errors = new List<string>();
        var outputs = new List<ImportDestination> { result.Destination };
        // Steps are matched to the selected layers by index; a layer with no matching step is
        // counted as an error.
        for (var index = 0; index < selected.Length; index++)
        {
            var layer = selected[index];
            if (index >= steps.Count)
            {
                errors.Add(layer.Name + ": no se recibió un resultado.");
                continue;
            }
            var step = steps[index];
            var status = JsonText(step, "status");
            // outputs starts with the batch destination and collects each distinct per-step
            // destination, so a summary can name every map and project that received layers.
            if (step.TryGetProperty("destination", out var stepDestination) &&
                stepDestination.ValueKind == JsonValueKind.Object)
            {
                var output = new ImportDestination(
                    JsonText(stepDestination, "project_path"),
                    JsonText(stepDestination, "map_name"),
                    JsonText(stepDestination, "geodatabase_path"));
                if (!outputs.Contains(output))
                    outputs.Add(output);
            }
            // Cancelled layers stay selected, so running the import again resumes from them.
            if (status == "cancelled")
            {
                // Esta y todas las siguientes quedan marcadas para reanudar.
                stopped++;
                continue;
            }
            if (status == "success" || status == "skipped")
            {
                if (status == "success")
                    imported++;
                else
                    skipped++;
                // Loaded and skipped layers are unchecked and marked as present, so a rerun
                // imports only what is left.
                layer.IsSelected = false;
                layer.AlreadyImported = true;
            }
            else
            {
                var reason = JsonText(step, "message");
                var description = layer.Name + ": " +
                    (string.IsNullOrWhiteSpace(reason) ? "no se pudo cargar la capa." : reason);
                errors.Add(description);
                _runtime.Log("Importación " + description);
            }
        }
        // The last destination reported, or the batch destination when no step gave one, becomes
        // the current one shown in the pane.
        if (outputs.Count > 0)
        {
            _destination = outputs[^1];
            NotifyDestination();
        }
        var destinationText = outputs.Count > 1
            ? string.Join("; ", outputs.Select(DescribeDestination))
            : DescribeDestination(_destination!);
        // For example, 4 loaded, 1 skipped and no errors gives "4 cargadas · 1 ya estaban cargadas
        // · 0 con error. Destino: …". Up to three error texts are appended, followed by a count of
        // the rest.
        var message = $"{imported} cargadas · {skipped} ya estaban cargadas · {errors.Count} con error";
        if (stopped > 0)
            message = $"Carga detenida. {message} · {stopped} sin cargar " +
                      "(siguen marcadas; pulsa «Cargar seleccionadas» para seguir)";
        message += ". Destino: " + destinationText + ".";
        if (errors.Count > 0)
            message += " " + string.Join(" ", errors.Take(3)) +
                (errors.Count > 3 ? $" Hay {errors.Count - 3} errores adicionales; revisa el registro del complemento." : "");
        SetStatus(message, error: errors.Count > 0);
    }

    /// <summary>
    /// Returns an empty string when the value is not an object, or when the property is missing or
    /// not a string, so callers never handle nulls.
    /// </summary>
    private static string JsonText(JsonElement value, string name)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) &&
           property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? ""
            : "";

    private static string DescribeDestination(ImportDestination destination)
        => "mapa «" + destination.MapName + "», proyecto " +
           (string.IsNullOrWhiteSpace(destination.ProjectPath) ? "sin guardar" : destination.ProjectPath);

    /// <summary>
    /// HasError is set before the message, so StatusIcon already reflects the new state when Status
    /// changes.
    /// </summary>
    private void SetStatus(string message, bool error = false)
    {
        HasError = error;
        Status = message;
    }

    /// <summary>
    /// A call made while Busy is dropped silently, with no queueing. Any exception becomes an error
    /// Status and a log line. The finally block refreshes the account and connection state before
    /// clearing Busy, so commands re-enable against up-to-date data.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (Busy)
            return;
        Busy = true;
        HasError = false;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            SetStatus(exception.Message, error: true);
            _runtime.Log("Panel: " + exception.Message);
        }
        finally
        {
            UpdateAccount();
            UpdateConnection();
            Busy = false;
        }
    }
}
