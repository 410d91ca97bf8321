/*
 * Backs the main workspace of a PST repair tool. It keeps a queue of PST files, checks and
 * diagnoses them, repairs them through injected services, and shows the recovered items in an
 * in-memory viewer. Files enter through AddFilesFromPaths and get a quick header check on a worker
 * thread. A repair stores each file's recovered items in its PstWorkItem.RepairedItems, and
 * nothing reaches disk until a save writes them under a folder named by OutputParentFolderName.
 * LoadRepairedItemsForViewer splits those items into six typed collections, and the viewer binds
 * to their filtered views. IsBusy, IsRepairing and IsScanningDrives, plus one
 * CancellationTokenSource per running scan or repair, decide which commands can run, and
 * UpdateMetrics recomputes the queue counters after each queue change and each long operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;
using OutlookPstRecoveryTool.Wpf.Infrastructure;
using OutlookPstRecoveryTool.Wpf.Models;

namespace OutlookPstRecoveryTool.Wpf.ViewModels
{
    /// <summary>
    /// One view model serves the queue, the options, progress, the activity log and the viewer.
    /// Property changes go through ViewModelBase.Set. Many setters raise dependent properties or
    /// refresh views only when Set reports a change, so assigning a value equal to the current one
    /// does nothing further.
    /// </summary>
    public class MainWorkspaceViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the folder that EnsureOutputParentFolder appends to every chosen output
        /// location, so every save, merge and attachment export lands inside a folder of this name.
        /// </summary>
        private const string OutputParentFolderName = "Outlook PST Recovery Tool";

        private readonly IPstReaderFactory _readerFactory;
        private readonly IPstFileLocator _fileLocator;
        private readonly IPstDiagnosticService _diagnosticService;
        private readonly IConversionService _conversionService;
        /// <summary>
        /// The license service is the only optional dependency. The constructor accepts null for it
        /// and throws ArgumentNullException for each of the other services.
        /// </summary>
        private readonly ILicenseService? _licenseService;
        private readonly ILoggingService _logger;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// These filtered views cover the queue and the six viewer collections. They come from
        /// CollectionViewSource.GetDefaultView, so they are the same views WPF uses for a binding
        /// made directly to the underlying collections, and the filters set in the constructor
        /// apply there too.
        /// </summary>
        public ICollectionView QueueView { get; }
        public ICollectionView ViewerEmailsView { get; }
        public ICollectionView ViewerCalendarView { get; }
        public ICollectionView ViewerContactsView { get; }
        public ICollectionView ViewerTasksView { get; }
        public ICollectionView ViewerNotesView { get; }
        public ICollectionView ViewerJournalsView { get; }

        /// <summary>
        /// Each token source exists only while its operation runs. It is created at the start, then
        /// disposed and set to null in finally, so a later Cancel through the null-conditional call
        /// does nothing.
        /// </summary>
        private CancellationTokenSource? _repairCts;
        private CancellationTokenSource? _driveScanCts;
        /// <summary>
        /// Counts the success banners shown so far, so that only the timer of the latest banner
        /// hides it. See ShowSuccessNotificationAsync.
        /// </summary>
        private int _successNotificationVersion;

        /// <summary>
        /// The view sets these actions. While one is unset, its About, Guide or Activate command
        /// does nothing.
        /// </summary>
        public Action? ShowAboutDialogAction { get; set; }
        public Action? ShowGuideDialogAction { get; set; }
        public Action? ShowActivateLicenseAction { get; set; }

        /// <summary>
        /// The processing queue. Every Add, Remove or Clear runs the CollectionChanged handler set
        /// in the constructor, which recomputes all counters and raises IsQueueEmpty.
        /// </summary>
        public ObservableCollection<PstWorkItem> QueueItems { get; } = new ObservableCollection<PstWorkItem>();
        /// <summary>
        /// Timestamped activity lines. They are added only through AppendLog on the dispatcher,
        /// which also caps their number.
        /// </summary>
        public ObservableCollection<string> LogLines { get; } = new ObservableCollection<string>();

        // Viewer collections
        public ObservableCollection<ViewerEmailItem> ViewerEmails { get; } = new ObservableCollection<ViewerEmailItem>();
        public ObservableCollection<ViewerCalendarItem> ViewerCalendar { get; } = new ObservableCollection<ViewerCalendarItem>();
        public ObservableCollection<ViewerContactItem> ViewerContacts { get; } = new ObservableCollection<ViewerContactItem>();
        public ObservableCollection<ViewerTaskItem> ViewerTasks { get; } = new ObservableCollection<ViewerTaskItem>();
        public ObservableCollection<ViewerNoteItem> ViewerNotes { get; } = new ObservableCollection<ViewerNoteItem>();
        public ObservableCollection<ViewerJournalItem> ViewerJournals { get; } = new ObservableCollection<ViewerJournalItem>();

        private bool _isNavCollapsed;
        private NavSection _currentNavSection;
        private QueueFilterCategory _currentFilter;
        private int _totalFilesCount;
        private int _notScannedFilesCount;
        private int _readyFilesCount;
        private int _salvagedItemsCount;
        /// <summary>
        /// The Count* fields feed the filter tab badges. UpdateMetrics fills them in the same pass
        /// as the summary metrics above, and the badges mirror those metrics.
        /// </summary>
        private int _countAll;
        private int _countNotScanned;
        private int _countHealthy;
        private int _countAttention;

        public MainWorkspaceViewModel(
            IPstReaderFactory readerFactory,
            IPstFileLocator fileLocator,
            IPstDiagnosticService diagnosticService,
            IConversionService conversionService,
            ILicenseService? licenseService,
            ILoggingService logger,
            IDialogService dialogService)
        {
            // Each required service is checked here, so a missing one fails when the view model is
            // built rather than on first use.
            _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
            _fileLocator = fileLocator ?? throw new ArgumentNullException(nameof(fileLocator));
            _diagnosticService = diagnosticService ?? throw new ArgumentNullException(nameof(diagnosticService));
            _conversionService = conversionService ?? throw new ArgumentNullException(nameof(conversionService));
            _licenseService = licenseService;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // Configure collection views
            QueueView = CollectionViewSource.GetDefaultView(QueueItems);
            // FilterQueueItem reads SearchText and CurrentFilter each time it runs. That is why
            // both setters call QueueView.Refresh to apply a new value.
            QueueView.Filter = FilterQueueItem;

            ViewerEmailsView = CollectionViewSource.GetDefaultView(ViewerEmails);
            // Every viewer filter reads the ViewerSearchText property when it runs rather than
            // capturing a copy. After a change, RefreshViewerFilters is enough to apply the new
            // text.
            ViewerEmailsView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            ViewerCalendarView = CollectionViewSource.GetDefaultView(ViewerCalendar);
            ViewerCalendarView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            ViewerContactsView = CollectionViewSource.GetDefaultView(ViewerContacts);
            ViewerContactsView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            ViewerTasksView = CollectionViewSource.GetDefaultView(ViewerTasks);
            ViewerTasksView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            ViewerNotesView = CollectionViewSource.GetDefaultView(ViewerNotes);
            ViewerNotesView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            ViewerJournalsView = CollectionViewSource.GetDefaultView(ViewerJournals);
            ViewerJournalsView.Filter = obj => FilterViewerObject(obj, ViewerSearchText);

            // This handler recomputes the metrics on every single change, including each file
            // added during a batch, and also raises IsQueueEmpty, which has no setter of its own.
            QueueItems.CollectionChanged += (_, __) =>
            {
                UpdateMetrics();
                OnPropertyChanged(nameof(IsQueueEmpty));
            };

            // Load output directory from settings, securing the default parent folder on the chosen drive.
            _outputDirectory = EnsureOutputParentFolder(UserPreferences.Default.LastOutputDirectory);

            // The busy-gated predicates below read the _isBusy field directly. IsBusy's setter
            // calls CommandManager.InvalidateRequerySuggested so WPF evaluates them again.
            BrowseFilesCommand = new RelayCommand(BrowseFiles);
            BrowseFolderCommand = new RelayCommand(BrowseFolder);
            SearchDriveCommand = new AsyncRelayCommand(SearchDriveAsync);
            // Diagnose needs at least one queued file and no running operation. Clear uses the
            // same rule.
            DiagnoseHealthCommand = new AsyncRelayCommand(DiagnoseHealthAsync, () => QueueItems.Count > 0 && !_isBusy);
            StartRepairCommand = new AsyncRelayCommand(StartRepairAsync, () => !_isBusy);
            SaveOptionsCommand = new AsyncRelayCommand(ShowSaveOptionsAsync, () => !_isBusy);
            ToggleNavCollapseCommand = new RelayCommand(() => IsNavCollapsed = !IsNavCollapsed);
            // Cancel is enabled only while IsProgressActive is true, that is, during a repair or a
            // drive scan.
            CancelRepairCommand = new RelayCommand(CancelCurrentOperation, () => IsProgressActive);

            ClearCommand = new RelayCommand(ClearQueue, () => QueueItems.Count > 0 && !_isBusy);
            // The per-row commands take the row's PstWorkItem as the command parameter, and each
            // handler returns early on null.
            DiagnoseSingleCommand = new AsyncRelayCommand<PstWorkItem>(DiagnoseSingleAsync);
            SaveRepairedCommand = new AsyncRelayCommand<PstWorkItem>(SaveRepairedItemAsync);
            RemoveItemCommand = new RelayCommand<PstWorkItem>(RemoveItem);
            OpenPathCommand = new RelayCommand<string>(OpenPath);

            BrowseOutputCommand = new RelayCommand(BrowseOutput);
            OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder);
            ClearLogCommand = new RelayCommand(ClearLog);
            ExportLogCommand = new RelayCommand(ExportLog);

            // Section names are parsed into NavSection ignoring case, and an unknown name leaves
            // the section unchanged. Example: "viewer" selects NavSection.Viewer.
            SetNavSectionCommand = new RelayCommand<string>(s =>
            {
                if (Enum.TryParse<NavSection>(s, true, out var section))
                {
                    CurrentNavSection = section;
                }
            });

            // Any non-blank string is accepted. A name other than Mail, Calendar, Contacts, Tasks,
            // Notes or Journal leaves all six Is*Selected flags false.
            SetViewerCategoryCommand = new RelayCommand<string>(cat =>
            {
                if (!string.IsNullOrWhiteSpace(cat))
                    SelectedViewerCategory = cat;
            });

            // The explicit load after setting SelectedViewerPstItem reloads even when the item is
            // already selected, because the setter reloads only on change. The CurrentNavSection
            // setter then finds a selection and, if the file produced items, does not load again.
            // If it produced none, that setter loads the same file once more.
            ViewRepairedCommand = new RelayCommand<PstWorkItem>(item =>
            {
                if (item != null)
                {
                    SelectedViewerPstItem = item;
                    LoadRepairedItemsForViewer(item);
                }
                CurrentNavSection = NavSection.Viewer;
                IsNavCollapsed = true;
            });

            // Filter names are parsed into QueueFilterCategory ignoring case. QueueView is
            // refreshed only when the category actually changes.
            SetFilterCommand = new RelayCommand<string>(f =>
            {
                if (Enum.TryParse<QueueFilterCategory>(f, true, out var filter))
                {
                    CurrentFilter = filter;
                }
            });

            // Opens a web page in the default browser through OpenUrl, which ignores any failure.
            BuyOnlineCommand = new RelayCommand(() => OpenUrl("https://selnoto.com/buy/outlook-pst-password-recovery-tool"));
            UserGuideCommand = new RelayCommand(() => ShowGuideDialogAction?.Invoke());
            ActivateLicenseCommand = new RelayCommand(() => ShowActivateLicenseAction?.Invoke());
            AboutUsCommand = new RelayCommand(() => ShowAboutDialogAction?.Invoke());
            // The theme is switched globally through ThemeManager, and this view model keeps no
            // theme state of its own.
            ToggleThemeCommand = new RelayCommand(() => OutlookPstRecoveryTool.Wpf.Theming.ThemeManager.Toggle());

            // Logged once at start-up. When no WPF Application exists, AppendLog drops the line.
            AppendLog("SelnoTo Outlook PST Recovery Tool v3.0 initialized. Ready for offline PST repair & recovery.");
        }

        public bool IsNavCollapsed
        {
            get => _isNavCollapsed;
            set
            {
                // The three nav-related properties below are computed from this flag, so they are
                // raised here whenever it changes.
                if (Set(ref _isNavCollapsed, value))
                {
                    OnPropertyChanged(nameof(NavColumnWidth));
                    OnPropertyChanged(nameof(NavToggleTooltip));
                    OnPropertyChanged(nameof(NavToggleIcon));
                }
            }
        }

        /// <summary>
        /// The collapsed width is zero so the column disappears. The expanded width is 200
        /// device-independent units.
        /// </summary>
        public GridLength NavColumnWidth => IsNavCollapsed ? new GridLength(0) : new GridLength(200);

        public string NavToggleTooltip => IsNavCollapsed
            ? "Expand Navigation Panel (Ctrl+B)\nClick to open and restore the navigation sidebar."
            : "Collapse Navigation Panel (Ctrl+B)\nClick to hide navigation sidebar and maximize workspace area.";

        public string NavToggleIcon => IsNavCollapsed ? "▶" : "◀";

        public NavSection CurrentNavSection
        {
            get => _currentNavSection;
            set
            {
                if (Set(ref _currentNavSection, value))
                {
                    // Auto-load preview data when Viewer navigation tab is selected
                    if (value == NavSection.Viewer)
                    {
                        // A load is attempted only when the viewer shows nothing or has no source
                        // file. Otherwise the items already shown are kept as they are.
                        if (ViewerTotalCount == 0 || SelectedViewerPstItem == null)
                        {
                            // Target priority: the file already chosen for the viewer, then the
                            // first queue item with Repaired status, then the first queue item of
                            // any status. Example: a queue of [A Queued, B Repaired] with nothing
                            // selected picks B.
                            var target = SelectedViewerPstItem ??
                                         QueueItems.FirstOrDefault(q =>
                                             q.Status == PstWorkStatus.Repaired) ??
                                         QueueItems.FirstOrDefault();
                            // When the target differs from the current selection, the property
                            // setter does the load. When it is the same item, or null on both
                            // sides, the setter would see no change, so the else branch loads
                            // directly. With null this merges every repaired file in the queue,
                            // and an empty queue gives an empty viewer.
                            if (target != null && !ReferenceEquals(target, SelectedViewerPstItem))
                            {
                                // Setting SelectedViewerPstItem calls LoadRepairedItemsForViewer internally
                                SelectedViewerPstItem = target;
                            }
                            else
                            {
                                LoadRepairedItemsForViewer(target);
                            }
                        }
                    }
                }
            }
        }

        public QueueFilterCategory CurrentFilter
        {
            get => _currentFilter;
            set
            {
                if (Set(ref _currentFilter, value))
                {
                    QueueView.Refresh();
                }
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (Set(ref _searchText, value))
                {
                    QueueView.Refresh();
                }
            }
        }

        /// <summary>
        /// Decides whether a queue row is shown. The search text must appear in the file name or
        /// the source path, ignoring case, and the row must then fit the current category. Objects
        /// that are not PstWorkItem are hidden.
        /// </summary>
        private bool FilterQueueItem(object obj)
        {
            if (!(obj is PstWorkItem item)) return false;

            // Search text match
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // A null FileName or SourcePath gives a null comparison, which counts as no match.
                // Example: searching "arch" shows D:\Mail\Archive.pst through its name.
                bool matchesName = item.FileName?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                bool matchesPath = item.SourcePath?.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matchesName && !matchesPath) return false;
            }

            // Category filter match
            switch (CurrentFilter)
            {
                case QueueFilterCategory.NotScanned:
                    return item.Status == PstWorkStatus.Queued;
                // Healthy includes Repaired files. Attention also takes the IsCorrupted flag,
                // which repair does not reset, so a file first marked corrupted and then repaired
                // matches both Healthy and Attention.
                case QueueFilterCategory.Healthy:
                    return item.Status == PstWorkStatus.Healthy || item.Status == PstWorkStatus.Repaired;
                case QueueFilterCategory.Attention:
                    return item.IsCorrupted || item.Status == PstWorkStatus.Corrupted || item.Status == PstWorkStatus.Failed;
                case QueueFilterCategory.All:
                default:
                    return true;
            }
        }

        public int TotalFilesCount
        {
            get => _totalFilesCount;
            // All metric properties have private setters, and only UpdateMetrics writes them.
            private set => Set(ref _totalFilesCount, value);
        }

        /// <summary>
        /// Readable total size of all queued files, formatted by PstWorkItem.FormatBytes. It reads
        /// "0 B" until the first metrics update.
        /// </summary>
        private string _totalQueueSizeText = "0 B";
        public string TotalQueueSizeText
        {
            get => _totalQueueSizeText;
            private set => Set(ref _totalQueueSizeText, value);
        }

        public int NotScannedFilesCount
        {
            get => _notScannedFilesCount;
            private set => Set(ref _notScannedFilesCount, value);
        }

        public int ReadyFilesCount
        {
            get => _readyFilesCount;
            private set => Set(ref _readyFilesCount, value);
        }

        public int SalvagedItemsCount
        {
            get => _salvagedItemsCount;
            private set => Set(ref _salvagedItemsCount, value);
        }

        public int CountAll
        {
            get => _countAll;
            private set => Set(ref _countAll, value);
        }

        public int CountNotScanned
        {
            get => _countNotScanned;
            private set => Set(ref _countNotScanned, value);
        }

        public int CountHealthy
        {
            get => _countHealthy;
            private set => Set(ref _countHealthy, value);
        }

        public int CountAttention
        {
            get => _countAttention;
            private set => Set(ref _countAttention, value);
        }

        public bool IsQueueEmpty => QueueItems.Count == 0;

        /// <summary>
        /// Recomputes every queue counter from the current QueueItems. After a scan or a repair,
        /// callers pass updateStatusText false so the status message describing that run is not
        /// replaced by the generic Ready text.
        /// </summary>
        private void UpdateMetrics(bool updateStatusText = true)
        {
            TotalFilesCount = QueueItems.Count;

            long totalSize = 0;
            foreach (var item in QueueItems)
            {
                // Sizes are summed in a long, so the total does not overflow for queues with many
                // large files.
                totalSize += item.FileSizeInBytes;
            }
            TotalQueueSizeText = PstWorkItem.FormatBytes(totalSize);

            NotScannedFilesCount = QueueItems.Count(i => i.Status == PstWorkStatus.Queued);
            // Ready means Healthy or Repaired, the same rule as the Healthy filter, and
            // CountAttention uses the Attention filter's rule. With no search text, each badge
            // equals the number of rows its filter shows.
            ReadyFilesCount = QueueItems.Count(i => i.Status == PstWorkStatus.Healthy || i.Status == PstWorkStatus.Repaired);
            SalvagedItemsCount = QueueItems.Sum(i => i.ItemsSalvaged);

            CountAll = QueueItems.Count;
            CountNotScanned = NotScannedFilesCount;
            CountHealthy = ReadyFilesCount;
            CountAttention = QueueItems.Count(i => i.IsCorrupted || i.Status == PstWorkStatus.Corrupted || i.Status == PstWorkStatus.Failed);

            if (updateStatusText)
            {
                // Example: with three files and no operation running, the status reads "Ready | 3
                // file(s) in queue".
                StatusText = IsBusy ? "Processing..." : $"Ready | {QueueItems.Count} file(s) in queue";
            }
        }

        private string _outputDirectory;
        public string OutputDirectory
        {
            get => _outputDirectory;
            set
            {
                // Null is stored as an empty string, which the save paths treat as no folder
                // chosen. Each real change is written to UserPreferences and saved at once, so the
                // constructor reads it back on the next start.
                var normalized = value ?? string.Empty;
                if (Set(ref _outputDirectory, normalized))
                {
                    UserPreferences.Default.LastOutputDirectory = normalized;
                    UserPreferences.Default.Save();
                }
            }
        }

        /// <summary>
        /// StartRepairAsync reads the four option flags once when a repair starts, and the save
        /// methods read PreserveFolderHierarchy again at save time.
        /// </summary>
        private bool _preserveFolderHierarchy = true;
        public bool PreserveFolderHierarchy
        {
            get => _preserveFolderHierarchy;
            set => Set(ref _preserveFolderHierarchy, value);
        }

        private bool _deepCarvingEnabled = true;
        public bool DeepCarvingEnabled
        {
            get => _deepCarvingEnabled;
            set => Set(ref _deepCarvingEnabled, value);
        }

        private bool _smartDeduplication = true;
        public bool SmartDeduplication
        {
            get => _smartDeduplication;
            set => Set(ref _smartDeduplication, value);
        }

        private bool _forensicAuditLog = true;
        public bool ForensicAuditLog
        {
            get => _forensicAuditLog;
            set => Set(ref _forensicAuditLog, value);
        }

        private string _statusText = "Ready | 0 file(s) in queue";
        public string StatusText
        {
            get => _statusText;
            private set => Set(ref _statusText, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // Raises IsNotBusy and asks WPF to evaluate every command's CanExecute again,
                // because several predicates read _isBusy directly.
                if (Set(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(IsNotBusy));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsNotBusy => !_isBusy;

        private bool _isScanningDrives;
        public bool IsScanningDrives
        {
            get => _isScanningDrives;
            // Only SearchDriveAsync sets this flag. Its change raises IsProgressActive, which
            // controls the progress display and the Cancel command.
            private set
            {
                if (Set(ref _isScanningDrives, value))
                {
                    OnPropertyChanged(nameof(IsProgressActive));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// True during a repair or a drive scan. Both operations share the RepairProgress*
        /// properties for the bar, its percent and its text.
        /// </summary>
        public bool IsProgressActive => IsRepairing || IsScanningDrives;

        private bool _isSuccessNotificationVisible;
        public bool IsSuccessNotificationVisible
        {
            get => _isSuccessNotificationVisible;
            private set => Set(ref _isSuccessNotificationVisible, value);
        }

        private string _successNotificationMessage = string.Empty;
        public string SuccessNotificationMessage
        {
            get => _successNotificationMessage;
            private set => Set(ref _successNotificationMessage, value);
        }

        private bool _isRepairing;
        public bool IsRepairing
        {
            get => _isRepairing;
            set
            {
                if (Set(ref _isRepairing, value))
                {
                    OnPropertyChanged(nameof(IsProgressActive));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// During a repair the percent stays between 5 and 98. It is set to 100 at the end of a
        /// completed scan or a repair that was not cancelled.
        /// </summary>
        private double _repairProgressPercent;
        public double RepairProgressPercent
        {
            get => _repairProgressPercent;
            set => Set(ref _repairProgressPercent, value);
        }

        private bool _repairProgressIndeterminate;
        public bool RepairProgressIndeterminate
        {
            get => _repairProgressIndeterminate;
            set => Set(ref _repairProgressIndeterminate, value);
        }

        private string _repairProgressText = string.Empty;
        public string RepairProgressText
        {
            get => _repairProgressText;
            set => Set(ref _repairProgressText, value);
        }

        /// <summary>
        /// Tri-state header checkbox. True or false pushes that value to every queued item, while
        /// null means a mixed selection and changes no item.
        /// </summary>
        private bool? _isAllSelected = false;
        private bool _isUpdatingAllSelected;
        public bool? IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // _isUpdatingAllSelected stops the loop in both directions. While this setter
                // pushes values to items, each item's IsSelected change calls
                // UpdateAllSelectedState, which returns at once. While UpdateAllSelectedState
                // writes this property, the setter skips the push.
                if (Set(ref _isAllSelected, value) && value.HasValue && !_isUpdatingAllSelected)
                {
                    _isUpdatingAllSelected = true;
                    foreach (var item in QueueItems)
                    {
                        item.IsSelected = value.Value;
                    }
                    _isUpdatingAllSelected = false;
                }
            }
        }



        // Commands
        public ICommand BrowseFilesCommand { get; }
        public ICommand BrowseFolderCommand { get; }
        public ICommand SearchDriveCommand { get; }
        public ICommand DiagnoseHealthCommand { get; }
        public ICommand StartRepairCommand { get; }
        public ICommand SaveOptionsCommand { get; }
        public ICommand ToggleNavCollapseCommand { get; }
        public ICommand CancelRepairCommand { get; }

        public ICommand ClearCommand { get; }
        public ICommand DiagnoseSingleCommand { get; }
        public ICommand SaveRepairedCommand { get; }
        public ICommand RemoveItemCommand { get; }
        public ICommand OpenPathCommand { get; }

        public ICommand BrowseOutputCommand { get; }
        public ICommand OpenOutputFolderCommand { get; }
        public ICommand ClearLogCommand { get; }
        public ICommand ExportLogCommand { get; }
        public ICommand SetNavSectionCommand { get; }
        public ICommand SetFilterCommand { get; }
        public ICommand BuyOnlineCommand { get; }
        public ICommand UserGuideCommand { get; }
        public ICommand ActivateLicenseCommand { get; }
        public ICommand AboutUsCommand { get; }
        public ICommand ToggleThemeCommand { get; }
        public ICommand SetViewerCategoryCommand { get; }
        public ICommand ViewRepairedCommand { get; }

        // Drag & drop + file scanning
        public void AddFilesFromPaths(IEnumerable<string> paths)
        {
            int added = 0;
            foreach (var path in paths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;

                if (System.IO.File.Exists(path) && path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                {
                    if (AddSingleFile(path)) added++;
                }
                else if (System.IO.Directory.Exists(path))
                {
                    try
                    {
                        // The recursive listing is a single call, so an error anywhere in the
                        // tree, such as a subfolder that cannot be read, drops that whole folder
                        // with one log line.
                        var files = System.IO.Directory.GetFiles(path, "*.pst", System.IO.SearchOption.AllDirectories);
                        foreach (var f in files)
                        {
                            if (AddSingleFile(f)) added++;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"[Error] Cannot scan folder {path}: {ex.Message}");
                    }
                }
            }

            // Header detection starts only when something was added, and it runs on the thread
            // pool. It checks every item still Queued, not only the new ones.
            if (added > 0)
            {
                AppendLog($"Added {added} PST file(s) to queue.");
                Task.Run(QuickDetectHeaders);
            }
        }

        /// <summary>
        /// Adds one queue row and returns true, or returns false for a duplicate or an unreadable
        /// file. Duplicates are matched on SourcePath ignoring case and are skipped without a log
        /// line.
        /// </summary>
        private bool AddSingleFile(string fullPath)
        {
            if (QueueItems.Any(i => string.Equals(i.SourcePath, fullPath, StringComparison.OrdinalIgnoreCase)))
                return false;

            try
            {
                // FileInfo.Length throws when the file is missing or cannot be read. The catch
                // then logs a warning and the file is not added.
                var fi = new System.IO.FileInfo(fullPath);
                var item = new PstWorkItem
                {
                    FileName = fi.Name,
                    SourcePath = fi.FullName,
                    FileSizeInBytes = fi.Length,
                    FileSizeText = PstWorkItem.FormatBytes(fi.Length),
                    Status = PstWorkStatus.Queued,
                    Details = "Analyzing header..."
                };

                // Each row reports its IsSelected changes back so the header checkbox can show
                // all, none or mixed.
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(PstWorkItem.IsSelected))
                    {
                        UpdateAllSelectedState();
                    }
                };

                QueueItems.Add(item);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog($"[Warning] Failed to add {fullPath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Example: three items with two selected are neither all nor none selected, so
        /// IsAllSelected becomes null (mixed). An empty queue leaves the header state unchanged.
        /// </summary>
        private void UpdateAllSelectedState()
        {
            if (_isUpdatingAllSelected || QueueItems.Count == 0) return;

            bool allSelected = QueueItems.All(i => i.IsSelected);
            bool allDeselected = QueueItems.All(i => !i.IsSelected);

            _isUpdatingAllSelected = true;
            IsAllSelected = allSelected ? true : (allDeselected ? false : null);
            _isUpdatingAllSelected = false;
        }

        private void BrowseFiles()
        {
            // A cancelled dialog returns null or no paths, and then nothing is added.
            var paths = _dialogService.ShowOpenFileDialog("Outlook Personal Storage (*.pst)|*.pst|All Files (*.*)|*.*", multiselect: true);
            if (paths != null && paths.Length > 0)
            {
                AddFilesFromPaths(paths);
            }
        }

        private void BrowseFolder()
        {
            var path = _dialogService.ShowFolderBrowserDialog("Select folder containing PST files", null);
            // The folder is checked again for existence before its PST files are collected
            // recursively.
            if (!string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path))
            {
                AddFilesFromPaths(new[] { path });
            }
        }

        /// <summary>
        /// Searches every drive through the file locator and adds what it finds to the queue.
        /// IsBusy blocks diagnosis, repair, save and clear for the whole run. IsScanningDrives
        /// enables Cancel, which acts on _driveScanCts.
        /// </summary>
        private async Task SearchDriveAsync()
        {
            IsBusy = true;
            IsScanningDrives = true;
            RepairProgressIndeterminate = true;
            RepairProgressPercent = 0;
            RepairProgressText = "Preparing drive scan...";
            _driveScanCts = new CancellationTokenSource();
            StatusText = "Searching local drives for Outlook PST files...";
            AppendLog("Initiating local drive search for PST files...");

            try
            {
                // The Progress<T> is created on the UI thread, so each report runs there and can
                // set bound properties directly.
                var progress = new Progress<PstScanProgress>(p =>
                {
                    // Example: with 4 drives and 1 completed, the label reads "Drive 2/4". Once
                    // all 4 are done it stays "Drive 4/4" because of Math.Min. With no drive count
                    // yet, it reads "Searching drives".
                    var driveLabel = p.TotalDrives > 0
                        ? $"Drive {Math.Min(p.DrivesCompleted + 1, p.TotalDrives)}/{p.TotalDrives}"
                        : "Searching drives";
                    RepairProgressText = $"{driveLabel} • {p.FilesFound} PST found • {p.CurrentPath}";
                    StatusText = $"Searching drives... {p.FilesFound} PST file(s) found";
                });

                var found = await _fileLocator.FromAllDrivesAsync(progress, _driveScanCts.Token);
                // Cancellation is read from the token because the locator may return the partial
                // list instead of throwing. The catch below covers the case where it throws.
                var wasCancelled = _driveScanCts.IsCancellationRequested;
                var countBefore = QueueItems.Count;

                // Adding files after a cancellation is intentional: keep the results discovered before Cancel was pressed.
                AddFilesFromPaths(found.Select(f => f.FullPath));
                // addedCount can be smaller than found.Count, because files already in the queue
                // are skipped as duplicates.
                var addedCount = QueueItems.Count - countBefore;

                if (wasCancelled)
                {
                    AppendLog($"[Cancelled] Drive scan stopped safely. Kept {found.Count} PST file(s) found before cancellation ({addedCount} newly added). ");
                    StatusText = "Drive scan cancelled safely.";
                    RepairProgressText = $"Scan cancelled • {found.Count} PST file(s) retained";
                }
                else
                {
                    AppendLog($"Drive scan completed. Found {found.Count} PST files ({addedCount} newly added to queue).");
                    StatusText = $"Drive scan complete: {found.Count} PST file(s) found.";
                    RepairProgressText = $"Scan complete • {found.Count} PST file(s) found";
                    RepairProgressPercent = 100;
                }

                RepairProgressIndeterminate = false;
            }
            catch (OperationCanceledException)
            {
                AppendLog("[Cancelled] Drive scan was cancelled by user.");
                StatusText = "Drive scan cancelled.";
                RepairProgressText = "Drive scan cancelled";
            }
            catch (Exception ex)
            {
                AppendLog($"[Error] Scan drives error: {ex.Message}");
                StatusText = "Drive scan failed.";
            }
            finally
            {
                // Disposing and clearing the source makes any later Cancel a no-op. The metrics
                // are refreshed without overwriting the scan's final status text.
                _driveScanCts?.Dispose();
                _driveScanCts = null;
                IsScanningDrives = false;
                IsBusy = false;
                UpdateMetrics(updateStatusText: false);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. For each file still Queued, a reader is created only to
        /// confirm the header and record the encoding. Any exception from that step marks the file
        /// Corrupted and puts the message in its details.
        /// </summary>
        private void QuickDetectHeaders()
        {
            // The loop runs on a thread-pool thread over a snapshot, so adding or removing queue
            // items on the UI thread does not break the enumeration. Only items still Queued are
            // inspected, so the results of an earlier diagnosis or repair stay.
            foreach (var item in QueueItems.ToList())
            {
                if (item.Status != PstWorkStatus.Queued) continue;
                try
                {
                    // The reader is disposed right after its encoding is read, and no items are
                    // read here.
                    using var reader = _readerFactory.CreateFor(item.SourcePath);
                    item.Encoding = reader.Encoding;
                    item.Status = PstWorkStatus.Queued;
                    item.Details = "Header recognized — run Diagnose Health for a full integrity report";
                }
                catch (Exception ex)
                {
                    item.IsCorrupted = true;
                    item.Status = PstWorkStatus.Corrupted;
                    item.Details = "Header inspection issue: " + ex.Message;
                }
            }
            // The counters raise PropertyChanged for bound controls, so they are recomputed on the
            // UI thread through the dispatcher. Without an Application the update is skipped.
            Application.Current?.Dispatcher.Invoke(() => UpdateMetrics());
        }

        /// <summary>
        /// Diagnoses every queued file, whatever its status, so a Repaired or Failed file gets
        /// Healthy or Corrupted from the new report. IsBusy is held throughout, and the metrics are
        /// refreshed in finally even when the loop stops early.
        /// </summary>
        private async Task DiagnoseHealthAsync()
        {
            IsBusy = true;
            StatusText = "Running deep PST diagnostic checks...";
            AppendLog("Starting deep integrity diagnostics (CRC32, B-Tree, Heap, Encryption)...");

            try
            {
                // Diagnosis runs one file at a time, over a snapshot, so files added or removed
                // meanwhile do not break the loop. An exception from any file ends the whole loop
                // and leaves that file in Processing.
                foreach (var item in QueueItems.ToList())
                {
                    item.Status = PstWorkStatus.Processing;
                    item.Details = "Validating CRC32 and block allocation...";

                    // Each file is awaited in turn, so only one diagnostic runs at a time.
                    var diag = await _diagnosticService.AnalyzeFileAsync(item.SourcePath);
                    ApplyDiagnosticReport(item, diag);
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[Error] Diagnostic failed: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
                UpdateMetrics();
            }
        }

        /// <summary>
        /// Diagnoses a single row. Unlike the batch run, a failure marks that file Failed with the
        /// exception message instead of leaving it in Processing.
        /// </summary>
        private async Task DiagnoseSingleAsync(PstWorkItem item)
        {
            if (item == null) return;
            IsBusy = true;
            item.Status = PstWorkStatus.Processing;
            item.Details = "Diagnosing B-tree...";
            AppendLog($"Analyzing integrity for {item.FileName}...");

            try
            {
                var diag = await _diagnosticService.AnalyzeFileAsync(item.SourcePath);
                ApplyDiagnosticReport(item, diag);
            }
            catch (Exception ex)
            {
                item.Status = PstWorkStatus.Failed;
                item.Details = ex.Message;
                AppendLog($"[Error] {item.FileName}: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
                UpdateMetrics();
            }
        }

        private void ApplyDiagnosticReport(PstWorkItem item, PstDiagnosticReport diag)
        {
            // A file counts as corrupted when the report shows integrity issues, an invalid header
            // signature or at least one corrupted block. The first listed issue, if any, goes into
            // the row's details and the log. Otherwise a generic text is used.
            bool hasIssues = diag.HasIntegrityIssues || !diag.IsHeaderSignatureValid || diag.CorruptedBlocksCount > 0;
            item.IsCorrupted = hasIssues;

            if (hasIssues)
            {
                item.Status = PstWorkStatus.Corrupted;
                item.Details = "Corruption detected (" +
                               (diag.IssuesFound.Count > 0 ? diag.IssuesFound[0] : "Integrity issues found") +
                               ") — Raw carving recommended";
                AppendLog($"[Attention] {item.FileName}: {(diag.IssuesFound.Count > 0 ? diag.IssuesFound[0] : "Integrity issues found")}");
            }
            else
            {
                // A bad header CRC alone is not counted as an issue here. The file is still
                // Healthy, and only its details text changes.
                item.Status = PstWorkStatus.Healthy;
                item.Details = BuildHealthyDiagnosticDetails(diag);
                AppendLog($"[Success] {item.FileName}: Health verified. {diag.HealthyMessagesCount} healthy items found.");
            }
        }

        /// <summary>
        /// Example: 120 messages and 8 folders with a valid header CRC give "Healthy — header,
        /// B-Tree and CRC32 valid; 120 message(s), 8 folder(s)".
        /// </summary>
        private static string BuildHealthyDiagnosticDetails(PstDiagnosticReport diagnostic)
        {
            var summary = $"{diagnostic.HealthyMessagesCount} message(s), {diagnostic.HealthyFoldersCount} folder(s)";

            if (!diagnostic.IsHeaderCrcValid)
            {
                return "Ready to repair — PST data and B-Tree are readable; header CRC warning detected; " + summary;
            }

            return "Healthy — header, B-Tree and CRC32 valid; " + summary;
        }

        /// <summary>
        /// Repairs the checked files through the conversion service and keeps the recovered items
        /// in memory on each PstWorkItem. Checks run in order: empty queue, no selection, no output
        /// folder. Each failed check shows its own message and stops. After a run that was not
        /// cancelled, the first repaired file is loaded into the viewer.
        /// </summary>
        private async Task StartRepairAsync()
        {
            // The selection is captured before any await. Rows checked or unchecked during the run
            // do not change which files are processed or how results map back to rows.
            var selectedFiles = QueueItems.Where(i => i.IsSelected).ToList();
            if (QueueItems.Count == 0)
            {
                _dialogService.ShowMessageBox("No PST files in the queue. Please add PST files first using 'Add Files' or 'Add Folder'.", "Queue Empty");
                return;
            }

            if (selectedFiles.Count == 0)
            {
                _dialogService.ShowMessageBox("Please select the PST file(s) you wish to repair using the checkboxes on the left of the queue.", "Selection Required");
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                _dialogService.ShowMessageBox("Please select a destination output directory before starting repair.", "Output Required");
                return;
            }

            // Assigning through the property appends the parent folder when needed and also saves
            // the result to UserPreferences.
            OutputDirectory = EnsureOutputParentFolder(OutputDirectory);

            IsBusy = true;
            IsRepairing = true;
            RepairProgressIndeterminate = false;
            RepairProgressPercent = 5;
            RepairProgressText = "Preparing repair pipeline...";

            StatusText = $"Starting repair for {selectedFiles.Count} PST file(s)...";
            // Each run gets a fresh token source. CancelCurrentOperation cancels it, and finally
            // disposes it.
            _repairCts = new CancellationTokenSource();

            AppendLog("================================================================================");
            AppendLog($"Starting batch PST repair & recovery for {selectedFiles.Count} selected file(s)...");
            AppendLog($"Target Directory: {OutputDirectory}");
            AppendLog($"Options: Hierarchy={PreserveFolderHierarchy}, DeepCarving={DeepCarvingEnabled}, Deduplication={SmartDeduplication}, ForensicLog={ForensicAuditLog}");
            AppendLog("================================================================================");

            // SkipCorruptedItems is always true. The other flags come from the option properties.
            var options = new ConversionOptions
            {
                OutputDirectory = OutputDirectory,
                PreserveFolderStructure = PreserveFolderHierarchy,
                SkipCorruptedItems = true,
                DeepCarvingEnabled = DeepCarvingEnabled,
                RemoveDuplicates = SmartDeduplication,
                CreateForensicReport = ForensicAuditLog,
                AutoSaveToDisk = false // Don't write to disk yet - keep in memory for preview
            };

            // The service receives plain PstFileInfo records in the same order as selectedFiles,
            // and that order is what lets the results be matched back by index below.
            var filesToProcess = selectedFiles.Select(q => new PstFileInfo
            {
                FullPath = q.SourcePath,
                FileName = q.FileName,
                SizeInBytes = q.FileSizeInBytes
            }).ToList();

            // Reports arrive on the UI thread because this Progress<T> is created here.
            var progress = new Progress<ConversionProgress>(p =>
            {
                if (p.FilesTotal > 0)
                {
                    RepairProgressIndeterminate = false;
                    // Each completed item in the current file adds one 26th of a file, capped at
                    // 0.92. Example: 4 files, 1 done and 13 items into the second give (1 + 0.5) /
                    // 4 = 0.375, shown as 37.5%. The result is clamped to 5..98, so mid-run the
                    // bar never looks empty or finished.
                    var currentFileRatio = p.ItemsCompletedInCurrentFile > 0
                        ? Math.Min(0.92, p.ItemsCompletedInCurrentFile / 26.0)
                        : 0;
                    var overallRatio = (p.FilesCompleted + currentFileRatio) / p.FilesTotal;
                    RepairProgressPercent = Math.Max(5, Math.Min(98, overallRatio * 100));
                    // FilesCompleted + 1 is the file now being worked on, shown for example as
                    // "2/4: <status message>".
                    RepairProgressText = $"{p.FilesCompleted + 1}/{p.FilesTotal}: {p.StatusMessage}";
                    StatusText = "Repairing: " + System.IO.Path.GetFileName(p.CurrentFile);
                }

                // Forensic event text from the service is copied into the activity log as it
                // arrives.
                if (!string.IsNullOrWhiteSpace(p.ForensicEventLog))
                {
                    AppendLog(p.ForensicEventLog);
                }
            });

            try
            {
                var results = await _conversionService.ProcessAsync(filesToProcess, options, progress, _repairCts.Token);
                // As with the drive scan, the service may return partial results on cancellation
                // instead of throwing, so the token is checked.
                var wasCancelled = _repairCts.IsCancellationRequested;

                int totalRecovered = 0;
                int totalOrphan = 0;
                int totalDupes = 0;
                int totalEmails = 0;
                int totalCal = 0;
                int totalCon = 0;
                int totalTask = 0;
                int totalJournal = 0;
                int totalNotes = 0;

                // Results are paired with the selection by position, and the loop stops at the
                // shorter list. After a cancel, a selected file without a result keeps its earlier
                // status and items.
                for (int i = 0; i < results.Count && i < selectedFiles.Count; i++)
                {
                    var res = results[i];
                    var qItem = selectedFiles[i];

                    qItem.ItemsProcessed = res.ItemsProcessed;
                    // ItemsSalvaged takes only the orphan-recovered count, which feeds
                    // SalvagedItemsCount. ItemsSucceeded is counted only in the batch totals.
                    qItem.ItemsSalvaged = res.ItemsOrphanRecovered;
                    totalRecovered += res.ItemsSucceeded;
                    totalOrphan += res.ItemsOrphanRecovered;
                    totalDupes += res.ItemsSkippedDuplicates;

                    totalEmails += res.EmailsRecovered;
                    totalCal += res.CalendarItemsRecovered;
                    totalCon += res.ContactsRecovered;
                    totalTask += res.TasksRecovered;
                    totalJournal += res.JournalsRecovered;
                    totalNotes += res.NotesRecovered;

                    // A failed file's details show the service's first error message, or a generic
                    // text when the service gave none.
                    if (res.Success)
                    {
                        qItem.Status = PstWorkStatus.Repaired;
                        qItem.Details = $"Repaired: {res.ItemsSucceeded} items (Click Save icon to export)";
                    }
                    else
                    {
                        qItem.Status = PstWorkStatus.Failed;
                        qItem.Details =
                            res.ErrorMessages.FirstOrDefault() ?? "Repair encountered errors";
                    }

                    // Store recovered items in memory for fast previewing / viewer
                    qItem.RepairedItems = res.RecoveredItems;
                    // Raised so the row's bindings see the new list. LastOutputPath is cleared
                    // because the new items are not yet saved anywhere.
                    qItem.NotifyRepairedItemsChanged();
                    qItem.LastOutputPath = null; // Will be set when user saves manually
                }

                // A cancelled run skips the viewer load, the batch summary and the success banner.
                if (wasCancelled)
                {
                    AppendLog($"[Cancelled] PST repair stopped safely after processing {results.Count} file(s).");
                    StatusText = "Repair cancelled safely.";
                    RepairProgressText = "Repair cancelled";
                }
                else
                {
                    try
                    {
                        // Load first repaired item in the viewer (no disk re-reading)!
                        var firstRepairedItem = selectedFiles.FirstOrDefault(q => q.Status == PstWorkStatus.Repaired);
                        if (firstRepairedItem != null)
                        {
                            // An item already selected is reloaded directly, since the setter
                            // would see no change and keep the items from before the repair.
                            if (ReferenceEquals(firstRepairedItem, SelectedViewerPstItem)) LoadRepairedItemsForViewer(firstRepairedItem);
                            else SelectedViewerPstItem = firstRepairedItem;
                        }
                    }
                    catch (Exception viewEx)
                    {
                        AppendLog($"[Warning] Could not initialize preview pane for first repaired item: {viewEx.Message}");
                    }

                    AppendLog("--------------------------------------------------------------------------------");
                    AppendLog($"REPAIR BATCH COMPLETE: {totalRecovered} items recovered ({totalEmails} emails, {totalCal} calendar, {totalCon} contacts, {totalTask} tasks, {totalJournal} journals, {totalNotes} notes), {totalOrphan} salvaged from unallocated sectors, {totalDupes} duplicates excluded.");
                    AppendLog("All items are verified and ready in memory. Click the Save icon in the queue table to export recovered files to disk.");
                    AppendLog("--------------------------------------------------------------------------------");

                    StatusText = $"Completed: {totalRecovered} items recovered ({totalOrphan} salvaged). Ready to save or preview.";

                    // Show success popup bubble if all selected files repaired successfully
                    if (results.Count == selectedFiles.Count && results.All(r => r.Success))
                    {
                        // The banner needs a result for every selected file and success in all of
                        // them. Its one-second timer runs without holding up the rest of the
                        // method.
                        _ = ShowSuccessNotificationAsync("PST repair completed successfully. Ready to save or preview.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the service throws on cancellation instead of returning. No results
                // are applied, so every row keeps its status from before the run.
                AppendLog("[Cancelled] PST repair was cancelled by user.");
                StatusText = "Repair cancelled.";
            }
            catch (Exception ex)
            {
                // Any other failure is logged and shown in a dialog, and rows keep their statuses
                // from before the run.
                AppendLog($"[Fatal Error] Repair pipeline failed: {ex.Message}");
                StatusText = "Repair failed.";
                _dialogService.ShowMessageBox($"Repair failed: {ex.Message}", "Repair Error");
            }
            finally
            {
                // Read before the source is disposed. The short completion display is skipped when
                // a cancel was requested.
                var wasCancelRequested = _repairCts?.IsCancellationRequested == true;

                // Keep the progress UI visible briefly so users can actually see it complete
                if (!wasCancelRequested)
                {
                    RepairProgressPercent = 100;
                    RepairProgressText = "Repair Completed";
                    // The await runs inside finally. IsRepairing, and with it the cancel command,
                    // stays active for this short delay before the bar is hidden; IsBusy stays
                    // set too, so no second repair starts on this run's token source.
                    await Task.Delay(350);
                }

                // IsBusy and IsRepairing are cleared only after the delay. The token source is
                // then disposed and set to null, so Cancel has nothing left to act on.
                IsBusy = false;
                IsRepairing = false;
                UpdateMetrics(updateStatusText: false);
                _repairCts?.Dispose();
                _repairCts = null;
            }
        }

        /// <summary>
        /// Writes one file's in-memory items to "&lt;name&gt;_Recovered" under the output folder.
        /// RepairedItems may come from a repair or from the disk read in
        /// LoadRepairedItemsForViewer, so a file opened in the viewer can be saved without a
        /// repair.
        /// </summary>
        private async Task SaveRepairedItemAsync(PstWorkItem workItem)
        {
            if (workItem == null) return;
            if (workItem.RepairedItems == null || workItem.RepairedItems.Count == 0)
            {
                _dialogService.ShowMessageBox($"'{workItem.FileName}' has not been repaired yet. Please select it and click 'Repair & Recover PST' first before saving.", "Repair Required");
                return;
            }

            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                // With no output folder set, the user picks one. Cancelling that dialog ends the
                // save and leaves OutputDirectory empty.
                var dir = _dialogService.ShowFolderBrowserDialog("Select destination directory to save recovered PST files:", null);
                if (string.IsNullOrWhiteSpace(dir)) return;
                OutputDirectory = dir;
            }

            OutputDirectory = EnsureOutputParentFolder(OutputDirectory);
            var safeName = System.IO.Path.GetFileNameWithoutExtension(workItem.FileName);
            // Example: Archive.pst with output D:\Exports\[OutputParentFolderName] gives
            // D:\Exports\[OutputParentFolderName]\Archive_Recovered.
            var targetDir = System.IO.Path.Combine(OutputDirectory, safeName + "_Recovered");

            try
            {
                IsBusy = true;
                StatusText = $"Saving {workItem.RepairedItems.Count} items from {workItem.FileName}...";
                AppendLog($"[Save] Exporting {workItem.RepairedItems.Count} recovered item(s) from '{workItem.FileName}' to: {targetDir}");

                // The save runs on the thread pool. The continuation returns to the UI thread to
                // update the row, the log and the status.
                var saved = await Task.Run(() =>
                    _conversionService.SaveRepairedItems(workItem.RepairedItems, targetDir, PreserveFolderHierarchy));

                workItem.LastOutputPath = targetDir;
                AppendLog($"[Saved] Successfully exported {saved} item(s) from '{workItem.FileName}' to: {targetDir}");
                StatusText = $"Saved {saved} item(s) to {safeName}_Recovered.";
                _ = ShowSuccessNotificationAsync($"Successfully saved {saved} item(s) to '{safeName}_Recovered'.");
            }
            catch (Exception ex)
            {
                AppendLog($"[Error] Could not save recovered items for '{workItem.FileName}': " + ex.Message);
                _dialogService.ShowMessageBox("Failed to save recovered items: " + ex.Message, "Save Error");
            }
            finally
            {
                // IsBusy is cleared even after a failure, and a failed save leaves LastOutputPath
                // unchanged.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves every queued file that holds recovered items, either merged into one folder or
        /// each into its own. Files with nothing recovered are left out, and the dialog appears
        /// only when at least one file qualifies.
        /// </summary>
        private async Task ShowSaveOptionsAsync()
        {
            var repairedFiles = QueueItems.Where(q => q.RepairedItems != null && q.RepairedItems.Count > 0).ToList();
            if (repairedFiles.Count == 0)
            {
                if (QueueItems.Count == 0)
                {
                    _dialogService.ShowMessageBox("No PST files in the queue. Please add PST files first using 'Add Files' or 'Add Folder'.", "Queue Empty");
                    return;
                }

                _dialogService.ShowMessageBox("No repaired items found to save. Please run 'Repair' first on your PST file(s).", "Repair Required");
                return;
            }

            // The dialog starts at the output folder or, when none is set, at the user's Documents
            // folder. Either one is passed through EnsureOutputParentFolder first.
            var dlg = new OutlookPstRecoveryTool.Wpf.Views.Common.SaveOptionsDialog(EnsureOutputParentFolder(
                !string.IsNullOrWhiteSpace(OutputDirectory)
                    ? OutputDirectory
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
            if (Application.Current?.MainWindow != null)
                dlg.Owner = Application.Current.MainWindow;

            // ShowDialog returns a nullable bool. Only an explicit true continues, so closing the
            // window counts as cancel.
            if (dlg.ShowDialog() != true) return;

            // The chosen folder is normalized and stored as the new OutputDirectory before any
            // file is written.
            string targetOutput = EnsureOutputParentFolder(dlg.SelectedOutputDirectory);
            OutputDirectory = targetOutput;

            IsBusy = true;
            try
            {
                if (dlg.IsMergeSelected)
                {
                    var mergeDir = System.IO.Path.Combine(targetOutput, "Merged_Recovered");
                    StatusText = "Merging and saving all recovered items...";
                    AppendLog($"[Save Option 1] Merging {repairedFiles.Count} PST file(s) into single destination: {mergeDir}");

                    // All files' items are flattened into one list and saved in a single call.
                    // Afterwards every contributing file's LastOutputPath points at the merged
                    // folder.
                    var allItems = repairedFiles.SelectMany(f => f.RepairedItems).ToList();
                    var saved = await Task.Run(() =>
                        _conversionService.SaveRepairedItems(allItems, mergeDir, PreserveFolderHierarchy));

                    foreach (var q in repairedFiles)
                    {
                        q.LastOutputPath = mergeDir;
                    }
                    AppendLog($"[Saved Merged] Successfully exported {saved} item(s) into merged folder: {mergeDir}");
                    StatusText = $"Saved {saved} merged item(s) into Merged_Recovered.";
                    _ = ShowSuccessNotificationAsync($"Successfully saved {saved} item(s) into merged folder.");
                }
                else
                {
                    StatusText = "Saving separate recovered PST files...";
                    AppendLog($"[Save Option 2] Exporting {repairedFiles.Count} PST file(s) to separate directories in: {targetOutput}");
                    int totalSaved = 0;
                    // The set compares names ignoring case, so Mail.pst and MAIL.pst also get
                    // separate folders. It tracks only names used in this save, not folders
                    // already on disk.
                    var usedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Files are saved one after another. A failure stops the remaining files,
                    // while files saved earlier keep their LastOutputPath. A second file with the
                    // same name gets "<name>_Recovered (2)", and so on, so no two files share a folder.
                    foreach (var file in repairedFiles)
                    {
                        var fileBase = System.IO.Path.GetFileNameWithoutExtension(file.FileName);
                        var separateDir = System.IO.Path.Combine(targetOutput, fileBase + "_Recovered");
                        for (int n = 2; !usedDirs.Add(separateDir); n++) separateDir = System.IO.Path.Combine(targetOutput, $"{fileBase}_Recovered ({n})");

                        AppendLog($"[Save] Exporting '{file.FileName}' ({file.RepairedItems.Count} items) to: {separateDir}");

                        var saved = await Task.Run(() =>
                            _conversionService.SaveRepairedItems(file.RepairedItems, separateDir, PreserveFolderHierarchy));

                        file.LastOutputPath = separateDir;
                        totalSaved += saved;
                    }
                    AppendLog($"[Saved Separate] Successfully exported {totalSaved} item(s) across {repairedFiles.Count} separate folders.");
                    StatusText = $"Saved {totalSaved} item(s) across {repairedFiles.Count} separate folder(s).";
                    _ = ShowSuccessNotificationAsync($"Successfully saved {totalSaved} item(s) across separate folders.");
                }
            }
            catch (Exception ex)
            {
                AppendLog("[Error] Could not save recovered items: " + ex.Message);
                _dialogService.ShowMessageBox("Failed to save recovered items: " + ex.Message, "Save Error");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Saves an email's attachments into a folder named after its subject. With selectedOnly
        /// and no attachment selected, every attachment is saved instead. The user picks the
        /// folder, and the parent folder is appended to it as for other output.
        /// </summary>
        private void SaveEmailAttachments(ViewerEmailItem? emailItem, bool selectedOnly)
        {
            if (emailItem == null || emailItem.AttachmentsList == null || emailItem.AttachmentsList.Count == 0)
            {
                _dialogService.ShowMessageBox("No attachments found to save for this email.", "No Attachments");
                return;
            }

            var toSave = selectedOnly
                ? emailItem.AttachmentsList.Where(a => a.IsSelected).ToList()
                : emailItem.AttachmentsList.ToList();

            if (toSave.Count == 0) toSave = emailItem.AttachmentsList.ToList();

            var destDir = !string.IsNullOrWhiteSpace(OutputDirectory)
                ? OutputDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            var outDir = _dialogService.ShowFolderBrowserDialog("Select destination folder to save attachments:", destDir);
            if (string.IsNullOrWhiteSpace(outDir)) return;

            // Example: picking D:\Exports gives
            // D:\Exports\[OutputParentFolderName]\<subject>_Attachments.
            outDir = EnsureOutputParentFolder(outDir);

            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(emailItem.Subject) ? "Email" : emailItem.Subject);
            // The sanitized subject is cut to at most 40 characters. Example: "Re: Invoice?"
            // becomes "Re_ Invoice_".
            if (safeSubject.Length > 40) safeSubject = safeSubject.Substring(0, 40);

            var attachmentDir = System.IO.Path.Combine(outDir, safeSubject + "_Attachments");

            try
            {
                if (!System.IO.Directory.Exists(attachmentDir))
                {
                    System.IO.Directory.CreateDirectory(attachmentDir);
                }

                int savedCount = 0;
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Files are written one by one with File.Create, which replaces an existing file
                // of the same name. An exception stops the loop, keeps the files already written,
                // and shows an error instead of the success banner.
                foreach (var att in toSave)
                {
                    // Only the file-name part of the attachment name is kept, so a name containing
                    // directory parts cannot place the file outside the target folder. A blank
                    // name becomes "attachment.dat". A name already used in this save gets
                    // " (2)", " (3)" and so on before the extension.
                    var name = System.IO.Path.GetFileName(att.FileName);
                    if (string.IsNullOrWhiteSpace(name)) name = "attachment.dat";
                    var firstName = name;
                    // Example: two attachments both named report.pdf are saved as report.pdf and
                    // report (2).pdf. An attachment that is later skipped still reserves its name.
                    for (int n = 2; !usedNames.Add(name); n++)
                        name = $"{System.IO.Path.GetFileNameWithoutExtension(firstName)} ({n}){System.IO.Path.GetExtension(firstName)}";

                    var path = System.IO.Path.Combine(attachmentDir, name);

                    // Attachments without a content opener are skipped and are not counted in
                    // savedCount.
                    if (att.RawAttachment?.OpenContent != null)
                    {
                        using var inStream = att.RawAttachment.OpenContent();
                        using var outStream = System.IO.File.Create(path);
                        inStream.CopyTo(outStream);
                        savedCount++;
                    }
                }

                AppendLog($"[Attachments Saved] Successfully saved {savedCount} attachment(s) to: {attachmentDir}");
                StatusText = $"Saved {savedCount} attachment(s) to {attachmentDir}.";
                _ = ShowSuccessNotificationAsync($"Successfully saved {savedCount} attachment(s).");
            }
            catch (Exception ex)
            {
                AppendLog("[Error] Failed to save attachments: " + ex.Message);
                _dialogService.ShowMessageBox("Failed to save attachments: " + ex.Message, "Attachment Save Error");
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore and trims
        /// surrounding whitespace. A blank input becomes "Email".
        /// </summary>
        private static string SanitizeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "Email";
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            return new string(input.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        /// <summary>
        /// Saves one attachment to a file the user chooses. A null attachment, or one without raw
        /// data, returns without a message. The suggested name keeps only the file-name part and
        /// becomes "attachment.dat" when blank.
        /// </summary>
        private void SaveSingleAttachment(AttachmentItemViewModel att)
        {
            if (att?.RawAttachment == null) return;

            var name = System.IO.Path.GetFileName(att.FileName);
            if (string.IsNullOrWhiteSpace(name)) name = "attachment.dat";

            var path = _dialogService.ShowSaveFileDialog("All Files (*.*)|*.*", name);
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                if (att.RawAttachment.OpenContent != null)
                {
                    using var inStream = att.RawAttachment.OpenContent();
                    // File.Create replaces any existing file at the chosen path.
                    using var outStream = System.IO.File.Create(path);
                    inStream.CopyTo(outStream);
                }
                else
                {
                    // Nothing can be written, so this is reported as a failure, not a save.
                    throw new InvalidOperationException("The attachment has no readable content.");
                }

                AppendLog($"[Attachment Saved] Saved '{name}' to: {path}");
                _ = ShowSuccessNotificationAsync($"Saved '{name}' successfully.");
            }
            catch (Exception ex)
            {
                AppendLog($"[Error] Could not save attachment '{name}': " + ex.Message);
                _dialogService.ShowMessageBox("Failed to save attachment: " + ex.Message, "Save Error");
            }
        }

        /// <summary>
        /// Cancels whichever operation is running, and the drive scan takes priority, so only one
        /// is cancelled per call. The running operations see the token and finish their own status
        /// text and log.
        /// </summary>
        private void CancelCurrentOperation()
        {
            if (IsScanningDrives)
            {
                _driveScanCts?.Cancel();
                StatusText = "Cancelling drive scan...";
                RepairProgressText = "Cancelling drive scan...";
                AppendLog("Drive scan cancellation requested...");
                return;
            }

            if (IsRepairing)
            {
                // A repair cancel only signals the token here. The status text is updated when
                // StartRepairAsync ends.
                _repairCts?.Cancel();
                AppendLog("Repair cancellation requested...");
            }
        }

        private void ClearQueue()
        {
            // The CanExecute rule keeps this from running while busy. Items already loaded into
            // the viewer stay there.
            QueueItems.Clear();
            UpdateMetrics();
            AppendLog("PST queue cleared.");
        }

        private void RemoveItem(PstWorkItem item)
        {
            // The Contains check ignores a row that is no longer queued, and the log line is
            // written only when something was actually removed.
            if (item != null && QueueItems.Contains(item))
            {
                QueueItems.Remove(item);
                AppendLog($"Removed {item.FileName} from queue.");
                UpdateMetrics();
            }
        }

        /// <summary>
        /// Opens Windows Explorer: a file is shown selected in its folder, and a folder is opened.
        /// A path that is neither does nothing. The quotes keep a path with spaces as one argument.
        /// </summary>
        private void OpenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
                }
                else if (System.IO.Directory.Exists(path))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{path}\"");
                }
            }
            catch (Exception ex)
            {
                AppendLog($"[Warning] Cannot open path {path}: {ex.Message}");
            }
        }

        private void BrowseOutput()
        {
            var path = _dialogService.ShowFolderBrowserDialog("Select Destination Folder for Repaired PST and Recovered Data", OutputDirectory);
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The picked folder gets the parent folder appended before it is stored and
                // logged.
                OutputDirectory = EnsureOutputParentFolder(path);
                AppendLog("Output folder set to: " + OutputDirectory);
            }
        }

        /// <summary>
        /// Returns the folder under which all output goes: the given path made absolute, trailing
        /// separators removed, and OutputParentFolderName appended unless the last segment already
        /// has that name, ignoring case. A blank input returns an empty string, which callers treat
        /// as no folder. Example: "D:\Data\" becomes D:\Data\[OutputParentFolderName], and applying
        /// it again returns the same path.
        /// </summary>
        private static string EnsureOutputParentFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;

            var full = System.IO.Path.GetFullPath(path.Trim());
            var root = System.IO.Path.GetPathRoot(full);
            // A drive root keeps its trailing separator, because trimming D:\ to D: would name a
            // drive-relative path instead of the root. Example: "D:\" becomes
            // D:\[OutputParentFolderName].
            var normalizedRoot = string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            return string.Equals(System.IO.Path.GetFileName(normalizedRoot), OutputParentFolderName, StringComparison.OrdinalIgnoreCase)
                ? normalizedRoot
                : System.IO.Path.Combine(normalizedRoot, OutputParentFolderName);
        }

        /// <summary>
        /// Shows the banner for about one second. Each call takes a new version number, and only
        /// the call whose number is still the latest hides the banner. Example: call 1 at 0 s and
        /// call 2 at 0.5 s. At 1 s version 1 is out of date, so the banner stays; at 1.5 s call 2
        /// hides it.
        /// </summary>
        private async Task ShowSuccessNotificationAsync(string message)
        {
            var notificationVersion = ++_successNotificationVersion;
            SuccessNotificationMessage = message;
            IsSuccessNotificationVisible = true;

            await Task.Delay(TimeSpan.FromSeconds(1));

            if (notificationVersion == _successNotificationVersion)
                IsSuccessNotificationVisible = false;
        }

        private void OpenOutputFolder()
        {
            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                _dialogService.ShowMessageBox("Please select an output directory first.", "Output Required");
                return;
            }
            // A missing output folder is created first so Explorer has something to open. A
            // failure to create it is shown in a dialog.
            if (System.IO.Directory.Exists(OutputDirectory))
            {
                OpenPath(OutputDirectory);
            }
            else
            {
                try
                {
                    System.IO.Directory.CreateDirectory(OutputDirectory);
                    OpenPath(OutputDirectory);
                }
                catch (Exception ex)
                {
                    _dialogService.ShowMessageBox("Cannot open folder: " + ex.Message, "Error");
                }
            }
        }

        private void ClearLog()
        {
            // The log never stays empty after a clear, because a line noting the clear is added
            // right away.
            LogLines.Clear();
            AppendLog("Activity log cleared.");
        }

        private void ExportLog()
        {
            var path = _dialogService.ShowSaveFileDialog("Text Files (*.txt)|*.txt|All Files (*.*)|*.*", "Forensic_Activity_Log.txt");
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    // Writes the lines as shown, timestamps included, one per line. The export
                    // itself is logged only after the file has been written.
                    System.IO.File.WriteAllLines(path, LogLines);
                    AppendLog("Log exported to: " + path);
                }
                catch (Exception ex)
                {
                    _dialogService.ShowMessageBox("Failed to export log: " + ex.Message, "Export Error");
                }
            }
        }

        /// <summary>
        /// Adds a timestamped line. The time is taken at call time, before the switch to the
        /// dispatcher. Dispatcher.Invoke runs the change synchronously on the UI thread, which lets
        /// worker code log too. Without an Application the line is dropped.
        /// </summary>
        private void AppendLog(string message)
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            Application.Current?.Dispatcher.Invoke(() =>
            {
                LogLines.Add(line);
                // Going past 2500 lines removes the oldest 400 at once. Example: the 2501st line
                // brings the count down to 2101, so the next trim comes 400 lines later.
                if (LogLines.Count > 2500)
                {
                    // performance: bulk removal
                    for (int i = 0; i < 400; i++)
                    {
                        LogLines.RemoveAt(0);
                    }
                }
            });
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address with the default handler. Any failure is
        /// ignored without a log line.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch { /* Ignore URL opening failure */ }
        }

        /// <summary>
        /// Categories are plain strings. Each Is*Selected property compares ignoring case, and all
        /// six are raised on any change so the tab states update together.
        /// </summary>
        private string _selectedViewerCategory = "Mail";
        public string SelectedViewerCategory
        {
            get => _selectedViewerCategory;
            set
            {
                if (Set(ref _selectedViewerCategory, value))
                {
                    OnPropertyChanged(nameof(IsViewerMailSelected));
                    OnPropertyChanged(nameof(IsViewerCalendarSelected));
                    OnPropertyChanged(nameof(IsViewerContactsSelected));
                    OnPropertyChanged(nameof(IsViewerTasksSelected));
                    OnPropertyChanged(nameof(IsViewerNotesSelected));
                    OnPropertyChanged(nameof(IsViewerJournalSelected));
                }
            }
        }

        public bool IsViewerMailSelected => string.Equals(SelectedViewerCategory, "Mail", StringComparison.OrdinalIgnoreCase);
        public bool IsViewerCalendarSelected => string.Equals(SelectedViewerCategory, "Calendar", StringComparison.OrdinalIgnoreCase);
        public bool IsViewerContactsSelected => string.Equals(SelectedViewerCategory, "Contacts", StringComparison.OrdinalIgnoreCase);
        public bool IsViewerTasksSelected => string.Equals(SelectedViewerCategory, "Tasks", StringComparison.OrdinalIgnoreCase);
        public bool IsViewerNotesSelected => string.Equals(SelectedViewerCategory, "Notes", StringComparison.OrdinalIgnoreCase);
        public bool IsViewerJournalSelected => string.Equals(SelectedViewerCategory, "Journal", StringComparison.OrdinalIgnoreCase);

        private ViewerEmailItem? _selectedViewerEmail;
        public ViewerEmailItem? SelectedViewerEmail
        {
            get => _selectedViewerEmail;
            set => Set(ref _selectedViewerEmail, value);
        }

        private ViewerCalendarItem? _selectedViewerCalendar;
        public ViewerCalendarItem? SelectedViewerCalendar
        {
            get => _selectedViewerCalendar;
            set => Set(ref _selectedViewerCalendar, value);
        }

        private ViewerContactItem? _selectedViewerContact;
        public ViewerContactItem? SelectedViewerContact
        {
            get => _selectedViewerContact;
            set => Set(ref _selectedViewerContact, value);
        }

        private ViewerTaskItem? _selectedViewerTask;
        public ViewerTaskItem? SelectedViewerTask
        {
            get => _selectedViewerTask;
            set => Set(ref _selectedViewerTask, value);
        }

        private ViewerNoteItem? _selectedViewerNote;
        public ViewerNoteItem? SelectedViewerNote
        {
            get => _selectedViewerNote;
            set => Set(ref _selectedViewerNote, value);
        }

        private ViewerJournalItem? _selectedViewerJournal;
        public ViewerJournalItem? SelectedViewerJournal
        {
            get => _selectedViewerJournal;
            set => Set(ref _selectedViewerJournal, value);
        }

        private PstWorkItem? _selectedViewerPstItem;
        public PstWorkItem? SelectedViewerPstItem
        {
            get => _selectedViewerPstItem;
            set
            {
                // Choosing another file reloads the viewer, while choosing the same file again
                // does nothing. That is why other code calls LoadRepairedItemsForViewer directly
                // to refresh.
                if (Set(ref _selectedViewerPstItem, value))
                {
                    LoadRepairedItemsForViewer(_selectedViewerPstItem);
                }
            }
        }

        private string _viewerSearchText = string.Empty;
        public string ViewerSearchText
        {
            get => _viewerSearchText;
            set
            {
                // One search box serves all six categories, so a change re-filters every view, not
                // only the visible one.
                if (Set(ref _viewerSearchText, value))
                {
                    RefreshViewerFilters();
                }
            }
        }

        // ── Email folder structure panel (2-pane view) ──
        public ObservableCollection<FolderNodeViewModel> ViewerEmailFolders { get; } = new ObservableCollection<FolderNodeViewModel>();

        private FolderNodeViewModel? _selectedEmailFolder;
        public FolderNodeViewModel? SelectedEmailFolder
        {
            get => _selectedEmailFolder;
            set
            {
                // Changing the folder re-runs the email filter. Emails outside the chosen folder
                // are hidden unless the All Folders node is selected.
                if (Set(ref _selectedEmailFolder, value))
                {
                    ViewerEmailsView?.Refresh();
                }
            }
        }

        /// <summary>
        /// Builds a flat list for the folder pane: an All Folders node with the total count, then
        /// one node per distinct folder path, sorted, with its email count. Emails with a blank
        /// FolderPath are grouped under "Inbox", the same key FilterViewerObject uses. With no
        /// emails the list stays empty.
        /// </summary>
        private void BuildEmailFolderStructure()
        {
            ViewerEmailFolders.Clear();
            if (ViewerEmails.Count == 0) return;

            var rootAll = new FolderNodeViewModel
            {
                Name = "All Folders",
                FolderPath = string.Empty,
                ItemCount = ViewerEmails.Count,
                IsAllFolders = true,
                IsSelected = true
            };
            ViewerEmailFolders.Add(rootAll);

            var groups = ViewerEmails
                .GroupBy(e => string.IsNullOrWhiteSpace(e.FolderPath) ? "Inbox" : e.FolderPath)
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                var key = group.Key;
                var lastSlash = key.Contains('/') ? key.LastIndexOf('/') : -1;
                // The node name is the text after the last '/'. Example: "Top/Archive/Projects"
                // shows as "Projects". A path with no '/', or one ending in '/', shows in full.
                var leafName = lastSlash >= 0 && lastSlash < key.Length - 1 ? key.Substring(lastSlash + 1) : key;
                if (string.IsNullOrWhiteSpace(leafName)) leafName = key;

                ViewerEmailFolders.Add(new FolderNodeViewModel
                {
                    Name = leafName,
                    FolderPath = key,
                    ItemCount = group.Count(),
                    IsAllFolders = false,
                    IsSelected = false
                });
            }

            // The backing field is set directly and the change raised by hand, so the selection
            // moves to All Folders without going through the setter.
            _selectedEmailFolder = rootAll;
            OnPropertyChanged(nameof(SelectedEmailFolder));
        }

        /// <summary>
        /// These counts are computed from the collections and are not raised automatically.
        /// NotifyViewerCountsChanged raises them after each load.
        /// </summary>
        public int ViewerEmailCount => ViewerEmails.Count;
        public int ViewerCalendarCount => ViewerCalendar.Count;
        public int ViewerContactsCount => ViewerContacts.Count;
        public int ViewerTasksCount => ViewerTasks.Count;
        public int ViewerNotesCount => ViewerNotes.Count;
        public int ViewerJournalCount => ViewerJournals.Count;
        public int ViewerTotalCount => ViewerEmailCount + ViewerCalendarCount + ViewerContactsCount + ViewerTasksCount + ViewerNotesCount + ViewerJournalCount;

        /// <summary>
        /// Filter shared by all six viewer views. An email must first belong to the selected folder
        /// and then match the trimmed query in its subject, sender or body. Other types match the
        /// query in their own text fields. A blank query passes everything, and an object of any
        /// other type always passes.
        /// </summary>
        private bool FilterViewerObject(object obj, string query)
        {
            if (obj is ViewerEmailItem email)
            {
                // Folder filter (per-folder navigation); a blank path is keyed "Inbox", as in the
                // folder tree.
                if (SelectedEmailFolder != null && !SelectedEmailFolder.IsAllFolders
                    && !string.Equals(string.IsNullOrWhiteSpace(email.FolderPath) ? "Inbox" : email.FolderPath, SelectedEmailFolder.FolderPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(query)) return true;
                // Example: the query "  invoice " is searched as "invoice", ignoring case. A null
                // field counts as no match.
                var q = query.Trim();
                return (email.Subject?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                       (email.From?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                       (email.Body?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(query)) return true;
                var q = query.Trim();

                if (obj is ViewerCalendarItem cal)
                {
                    return (cal.Subject?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (cal.Location?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (cal.Organizer?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (cal.Description?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (obj is ViewerContactItem con)
                {
                    return (con.FullName?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (con.Company?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (con.Email1?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (con.PrimaryPhone?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (obj is ViewerTaskItem task)
                {
                    return (task.Subject?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (task.Status?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (task.Owner?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (task.Description?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (obj is ViewerNoteItem note)
                {
                    return (note.Subject?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (note.BodyText?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (obj is ViewerJournalItem journal)
                {
                    return (journal.Subject?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (journal.EntryType?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (journal.Company?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) ||
                           (journal.Description?.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                return true;
            }
        }

        private void RefreshViewerFilters()
        {
            // Re-runs each view's filter. This is needed because the filters read ViewerSearchText
            // and SelectedEmailFolder when they run, and the collections themselves did not
            // change.
            ViewerEmailsView?.Refresh();
            ViewerCalendarView?.Refresh();
            ViewerContactsView?.Refresh();
            ViewerTasksView?.Refresh();
            ViewerNotesView?.Refresh();
            ViewerJournalsView?.Refresh();
        }

        /// <summary>
        /// Rebuilds all six viewer collections from one file, or from every file holding recovered
        /// items when workItem is null. A file's items come from its RepairedItems when present.
        /// Otherwise the file is read from disk and the result is stored in RepairedItems, which
        /// also makes those items available to the save commands. A read failure is logged and
        /// leaves the viewer empty.
        /// </summary>
        public void LoadRepairedItemsForViewer(PstWorkItem? workItem)
        {
            ViewerEmails.Clear();
            ViewerCalendar.Clear();
            ViewerContacts.Clear();
            ViewerTasks.Clear();
            ViewerNotes.Clear();
            ViewerJournals.Clear();

            IEnumerable<PstItem>? itemsToProcess = null;

            if (workItem != null)
            {
                if (workItem.RepairedItems != null && workItem.RepairedItems.Count > 0)
                {
                    itemsToProcess = workItem.RepairedItems;
                }
                else if (System.IO.File.Exists(workItem.SourcePath))
                {
                    // Fallback: Read directly from disk if item hasn't been repaired to memory yet (fast access)
                    try
                    {
                        using var reader = _readerFactory.CreateFor(workItem.SourcePath);
                        // The open is awaited synchronously, so this call returns only after the
                        // file has been opened and all its items enumerated.
                        reader.OpenAsync(workItem.SourcePath).GetAwaiter().GetResult();
                        var items = reader.EnumerateItems().ToList();
                        workItem.RepairedItems = items;
                        workItem.NotifyRepairedItemsChanged();
                        itemsToProcess = items;
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"[Warning] Could not read items from {workItem.FileName}: {ex.Message}");
                    }
                }
            }
            else
            {
                // Merge all repaired items from all repaired files in queue
                var allRepaired = new List<PstItem>();
                // The merge uses only in-memory RepairedItems. Files without them are skipped, and
                // nothing is read from disk.
                foreach (var q in QueueItems)
                {
                    if (q.RepairedItems != null && q.RepairedItems.Count > 0)
                    {
                        allRepaired.AddRange(q.RepairedItems);
                    }
                }
                itemsToProcess = allRepaired;
            }

            if (itemsToProcess != null)
            {
                foreach (var item in itemsToProcess)
                {
                    // Each item goes to the collection for its type. Email, and any type not
                    // listed, goes to the mail list.
                    switch (item.ItemType)
                    {
                        case PstItemType.Calendar:
                            ViewerCalendar.Add(new ViewerCalendarItem(item));
                            break;
                        case PstItemType.Contact:
                            ViewerContacts.Add(new ViewerContactItem(item));
                            break;
                        case PstItemType.Task:
                            ViewerTasks.Add(new ViewerTaskItem(item));
                            break;
                        case PstItemType.Journal:
                            ViewerJournals.Add(new ViewerJournalItem(item));
                            break;
                        case PstItemType.Note:
                            ViewerNotes.Add(new ViewerNoteItem(item));
                            break;
                        case PstItemType.Email:
                        default:
                            var emailVM = new ViewerEmailItem(item);
                            // Email rows call back into this view model to save attachments,
                            // because the folder dialog, the output folder and the log live here.
                            emailVM.RequestSaveAttachmentsAction = (em, selOnly) => SaveEmailAttachments(em, selOnly);
                            emailVM.RequestSaveSingleAttachmentAction = (att) => SaveSingleAttachment(att);
                            ViewerEmails.Add(emailVM);
                            break;
                    }
                }
            }

            BuildEmailFolderStructure();

            // Default selections
            SelectedViewerEmail = ViewerEmails.FirstOrDefault();
            SelectedViewerCalendar = ViewerCalendar.FirstOrDefault();
            SelectedViewerContact = ViewerContacts.FirstOrDefault();
            SelectedViewerTask = ViewerTasks.FirstOrDefault();
            SelectedViewerNote = ViewerNotes.FirstOrDefault();
            SelectedViewerJournal = ViewerJournals.FirstOrDefault();

            // Raised after all collections are filled, so the badges and ViewerTotalCount, which
            // CurrentNavSection checks, show the new totals.
            NotifyViewerCountsChanged();

            // If currently on Mail tab, but no emails exist, switch automatically to a tab that has data
            if (ViewerEmails.Count == 0 && SelectedViewerCategory == "Mail")
            {
                // Switches away from the Mail tab only when it has no emails, trying Calendar,
                // Contacts, Tasks, Notes and Journal in that order. If every list is empty, Mail
                // stays selected.
                if (ViewerCalendar.Count > 0) SelectedViewerCategory = "Calendar";
                else if (ViewerContacts.Count > 0) SelectedViewerCategory = "Contacts";
                else if (ViewerTasks.Count > 0) SelectedViewerCategory = "Tasks";
                else if (ViewerNotes.Count > 0) SelectedViewerCategory = "Notes";
                else if (ViewerJournals.Count > 0) SelectedViewerCategory = "Journal";
            }
        }

        private void NotifyViewerCountsChanged()
        {
            // Raises every viewer count, including ViewerTotalCount, which is computed from the
            // six counts.
            OnPropertyChanged(nameof(ViewerEmailCount));
            OnPropertyChanged(nameof(ViewerCalendarCount));
            OnPropertyChanged(nameof(ViewerContactsCount));
            OnPropertyChanged(nameof(ViewerTasksCount));
            OnPropertyChanged(nameof(ViewerNotesCount));
            OnPropertyChanged(nameof(ViewerJournalCount));
            OnPropertyChanged(nameof(ViewerTotalCount));
        }
    }
}
