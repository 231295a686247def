/*
 * Keeps a panel of local folders holding .ies files, ordered by the last-use time stored in
 * settings.LocalIesFolders. When that map is empty, it is seeded with the desktop, Downloads and
 * Documents folders. Selecting a folder does four things: it marks that row alone as selected,
 * stamps its use time, starts a FileSystemWatcher on it, and publishes a ProductSearchEvent with
 * Local set so the folder's files get listed. Watcher events come back through the UI dispatcher
 * and recount that folder's files. An OpenProductSearchEvent stores the action, target product and
 * photometry ids, and ImportLocalFiles attaches them to each CloudIesSelectedEvent it publishes
 * for dropped .ies or .prodpkg files.
 */
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.Local
{
    internal class LocalFolderViewModel : BindableNaviableBase
    {
        /// <summary>
        /// One panel row. Only Count and IsSelected raise change notifications, so the watcher can
        /// update the count and the selection highlight can move after the row is shown.
        /// </summary>
        public class IesFolder : BindableBase
        {
            private bool isSelected;
            private int count;

            public string Name { get; set; }
            public string Path { get; set; }
            public int Count { get => count; set => SetProperty(ref count, value); }
            public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
        }
        private readonly IEventAggregator eventAggregator;
        private readonly UserAppSettings settings;
        private readonly IUiDispatcher _uiDispatcher;
        /// <summary>
        /// Watches only the currently selected folder; WatchDirectory replaces it on every
        /// selection.
        /// </summary>
        private FileSystemWatcher? _fileWatcher;
        /// <summary>
        /// These three values come from the last Open call and are copied into every
        /// CloudIesSelectedEvent that ImportLocalFiles publishes.
        /// </summary>
        ProductSearchAction.ProductAction action { get; set; }
        private Guid? parentProductId { get; set; }
        private Guid? targetPhotometryId { get; set; }


        private string status = string.Empty;
        public ObservableCollection<IesFolder> PanelData { get; set; } = [];
        /// <summary>
        /// Starts true, so .prodpkg drops are accepted until an Open call says the target is a
        /// subproduct.
        /// </summary>
        private bool allowProdPkgSelection = true;

        public LocalFolderViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, UserAppSettings settings, ILogger logger,
                                     IUiDispatcher? uiDispatcher = null)
                : base(regionManager)
        {
            this.eventAggregator = eventAggregator;
            this.settings = settings;
            // The dispatcher parameter is optional; without one, watcher callbacks are marshalled
            // through WpfUiDispatcher.
            _uiDispatcher = uiDispatcher ?? new WpfUiDispatcher();
            CloseSearchCommand = new DelegateCommand(CancelSearch);
            var folders = GetFolders(settings);

            // The panel is built before the Open subscription. The first row is then selected
            // right away, so a local search is published and a watcher started before any Open
            // event arrives.
            CreatePanelData(folders);
            eventAggregator.GetEvent<OpenProductSearchEvent>().Subscribe(Open);
            if (PanelData.Count > 0)
            {
                PanelItemSelected(PanelData[0]);
            }
        }
        private void Open(ProductSearchAction data)
        {
            action = data.Action;
            parentProductId = data.TargetProduct;
            targetPhotometryId = data.TargetPhotometryId;
            allowProdPkgSelection = AllowsProdPkgSelection(data);
        }
        /// <summary>
        /// Orders folders by stored time, newest first. For example, {A: 10:00, B: 11:00} yields
        /// [B, A]. The directory of LastIesFolder is appended last if it is not already listed.
        /// </summary>
        private static List<string> GetFolders(UserAppSettings settings)
        {
            var folderList = new List<string>();

            foreach (var folder in settings.LocalIesFolders.OrderByDescending(x => x.Value))
            {
                folderList.Add(folder.Key);
            }
            if (folderList.Count < 1)
            {
                folderList.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                // Downloads is built by appending a backslash path to the profile folder, not
                // through a special-folder lookup.
                folderList.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads");
                folderList.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
                foreach (var folder in folderList)
                {
                    // Seeded defaults are written back to settings, so later runs read them from
                    // the map instead of seeding again.
                    settings.LocalIesFolders[folder] = DateTime.Now;
                }
            }

            // Track the most recently browsed/saved folder without
            // promoting it above the explicit MRU ordering above.
            var lastFolder = Path.GetDirectoryName(settings.LastIesFolder);
            if (lastFolder is not null && !folderList.Contains(lastFolder))
            {
                folderList.Add(lastFolder);
            }

            return folderList;
        }

        /// <summary>
        /// existing is a lazy query, so each Contains re-reads PanelData, including rows added
        /// earlier in this loop. A path repeated in folderList is therefore added once. Matching is
        /// exact and case-sensitive.
        /// </summary>
        private void CreatePanelData(List<string> folderList, bool ShowZeros = false)
        {
            var existing = PanelData.Select(x => x.Path);
            foreach (var folder in folderList)
            {
                if (!existing.Contains(folder) && Directory.Exists(folder))
                {
                    var count = GetIesCount(folder);
                    // GetIesCount returns -1 on failure and 0 for an empty folder. Both are hidden
                    // unless ShowZeros is set; with ShowZeros, even a -1 row is shown.
                    if (ShowZeros || count >= 1)
                    {
                        var newItem = new IesFolder
                        {
                            Name = Path.GetFileName(folder),
                            Path = folder,
                            Count = count
                        };
                        PanelData.Add(newItem);
                    }
                }
            }
        }

        /// <summary>
        /// Counts only top-level *.ies files. Any exception, such as denied access, is turned into
        /// -1 instead of being thrown.
        /// </summary>
        private static int GetIesCount(string folder)
        {
            int Count = 0;

            try
            {
                var files = Directory.GetFiles(folder, "*.ies", SearchOption.TopDirectoryOnly);
                Count = files.Count();
            }
            catch
            {
                Count = -1;
            }
            return Count;
        }

        public DelegateCommand CloseSearchCommand
        { get; private set; }
        public string Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }
        private void CloseSearch()
        {
            NavigateBack();
        }
        /// <summary>
        /// Publishes a failed selection so listeners waiting for a file are released before this
        /// view navigates back.
        /// </summary>
        private void CancelSearch()
        {
            eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(
                new CloudIesFile { Success = false });
            CloseSearch();
        }
        /// <summary>
        /// Null items or items without a path are ignored. Every row's flag is cleared before the
        /// chosen one is set, and the new timestamp moves this folder to the front on the next
        /// GetFolders.
        /// </summary>
        public void PanelItemSelected(IesFolder item)
        {
            if (item != null && item.Path != null)
            {
                foreach (var folder in PanelData)
                {
                    folder.IsSelected = false;
                }
                item.IsSelected = true;

                settings.LocalIesFolders[item.Path] = DateTime.Now;
                Status = "Searching...";
                WatchDirectory(item.Path);
                eventAggregator.GetEvent<ProductSearchEvent>().Publish(new UICore.Events.ProductSearchData
                {
                    Panel = false,
                    Local = true,
                    Directory = item.Path
                });
            }
        }

        /// <summary>
        /// The old watcher is stopped and disposed first, so a missing or empty directory leaves no
        /// watcher running.
        /// </summary>
        private void WatchDirectory(string directory)
        {
            if (_fileWatcher is not null)
            {
                _fileWatcher.EnableRaisingEvents = false;
                _fileWatcher.Created -= OnIesFileCreated;
                _fileWatcher.Dispose();
                _fileWatcher = null;
            }

            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            _fileWatcher = new FileSystemWatcher(directory, "*.ies")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime
            };
            _fileWatcher.Created += OnIesFileCreated;
            // Renames go to the same handler, so a file renamed to .ies also refreshes the count.
            _fileWatcher.Renamed += OnIesFileCreated;
            _fileWatcher.EnableRaisingEvents = true;
        }

        private void OnIesFileCreated(object sender, FileSystemEventArgs e)
        {
            // The recount touches PanelData rows bound to the UI, so it runs through the
            // dispatcher rather than on the watcher's callback thread.
            _uiDispatcher.Invoke(() =>
            {
                var folder = Path.GetDirectoryName(e.FullPath);
                if (folder is not null)
                {
                    var match = PanelData.FirstOrDefault(x => x.Path == folder);
                    if (match is not null)
                    {
                        // The folder is recounted rather than incremented, so a rename or repeated
                        // event cannot push the count off the real file total.
                        match.Count = GetIesCount(folder);
                    }
                }
            });
        }

        /// <summary>
        /// The folder is recorded in settings even if it does not exist. It is added to the panel
        /// only if it exists, and it is shown even with no .ies files. It is not selected.
        /// </summary>
        public void AddDirectory(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            settings.LocalIesFolders[directory] = DateTime.Now;
            CreatePanelData([directory], ShowZeros: true);
        }

        /// <summary>
        /// Removes the row and its settings entry. GetFolders can still list the folder again if it
        /// is the directory of LastIesFolder, since that path is appended separately.
        /// </summary>
        public void RemoveDirectory(IesFolder item)
        {
            if (item != null && PanelData.Contains(item))
            {
                PanelData.Remove(item);
            }
            if (item != null && item.Path != null && settings.LocalIesFolders.ContainsKey(item.Path))
            {
                settings.LocalIesFolders.Remove(item.Path);
            }
        }

        public void ImportLocalFiles(string[] files)
        {
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                // Extension checks ignore case, so .IES and .ProdPkg are accepted; any other
                // extension is skipped silently.
                var isIes = extension.Equals(".ies", StringComparison.OrdinalIgnoreCase);
                var isProdPkg = extension.Equals(".prodpkg", StringComparison.OrdinalIgnoreCase);

                if (isProdPkg && !allowProdPkgSelection)
                {
                    continue;
                }

                if (isIes || isProdPkg)
                {
                    eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(
                        new CloudIesFile
                        {
                            Success = true,
                            Filename = file,
                            TargetProduct = parentProductId,
                            TargetPhotometryId = targetPhotometryId,
                            Action = action
                        });

                    // Root paths give no directory, so those files are published but leave
                    // settings and the panel unchanged.
                    var directory = Path.GetDirectoryName(file);
                    if (directory is not null)
                    {
                        settings.LocalIesFolders[directory] = DateTime.Now;
                        settings.LastIesFolder = file;

                        // Keep directory selection summary/panel data current for imported files.
                        CreatePanelData([directory], ShowZeros: false);
                        var match = PanelData.FirstOrDefault(x => x.Path == directory);
                        if (match is not null)
                        {
                            PanelItemSelected(match);
                        }
                    }
                }
            }
        }

        private static bool AllowsProdPkgSelection(ProductSearchAction data)
        {
            // Product package search is only meaningful when the target is not a subproduct.
            return !data.TargetIsSubProduct;
        }
    }
}
