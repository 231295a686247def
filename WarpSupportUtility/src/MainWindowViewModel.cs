/*
 * Holds the state and commands behind the main window: two lists of project folders, one selection
 * across them, and a busy flag. Loading starts in the constructor and runs again through the
 * refresh command, filling both lists from the project directory service. The generate command
 * takes the selected project, asks for a destination with a save dialog and passes both to the
 * service. Every change to a selection or to the busy flag asks WPF to re-query command
 * availability, which RelayCommand receives through CommandManager.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace WarpSupportUtility
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private readonly ProjectDirectoryService _projectDirectoryService;
        private ProjectInfo? _selectedRecoverProject;
        private ProjectInfo? _selectedBackupProject;
        /// <summary>
        /// True while the save dialog is open or the archive is being written; read by both
        /// GenerateSupportFile and CanGenerateSupportFile.
        /// </summary>
        private bool _isGenerating;

        public MainWindowViewModel()
        {
            _projectDirectoryService = new ProjectDirectoryService();
            RecoverProjects = new ObservableCollection<ProjectInfo>();
            BackupProjects = new ObservableCollection<ProjectInfo>();

            // The async lambda is passed as an Action, so Execute returns before the refresh
            // finishes; errors stay inside RefreshProjects, which catches them.
            RefreshProjectsCommand = new RelayCommand(async () => await RefreshProjects());
            GenerateSupportFileCommand = new RelayCommand(GenerateSupportFile, CanGenerateSupportFile);

            // Starts the first load without awaiting it, so the window can appear before the lists
            // are filled.
            _ = RefreshProjects();
        }

        public ObservableCollection<ProjectInfo> RecoverProjects { get; }
        public ObservableCollection<ProjectInfo> BackupProjects { get; }

        public ProjectInfo? SelectedRecoverProject
        {
            get => _selectedRecoverProject;
            set
            {
                if (_selectedRecoverProject != value)
                {
                    _selectedRecoverProject = value;
                    OnPropertyChanged(nameof(SelectedRecoverProject));

                    // Clear backup projects selection if recover project is selected
                    if (value != null)
                    {
                        // Keeps at most one project selected across both lists. Setting the other
                        // property to null does not bounce back here, because that setter clears
                        // only on a non-null value.
                        SelectedBackupProject = null;
                    }

                    // Raises CommandManager.RequerySuggested, so the generate button re-reads
                    // CanGenerateSupportFile after the selection changes.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public ProjectInfo? SelectedBackupProject
        {
            get => _selectedBackupProject;
            set
            {
                if (_selectedBackupProject != value)
                {
                    _selectedBackupProject = value;
                    OnPropertyChanged(nameof(SelectedBackupProject));

                    // Clear recover projects selection if backup project is selected
                    if (value != null)
                    {
                        SelectedRecoverProject = null;
                    }

                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsGenerating
        {
            get => _isGenerating;
            set
            {
                if (_isGenerating != value)
                {
                    _isGenerating = value;
                    OnPropertyChanged(nameof(IsGenerating));
                    // Disables the generate command while a file is being produced and enables it
                    // again afterwards.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public ICommand RefreshProjectsCommand { get; }
        public ICommand GenerateSupportFileCommand { get; }

        private async Task RefreshProjects()
        {
            try
            {
                var (recoverProjects, backupProjects) = await _projectDirectoryService.GetProjectDirectoriesWithInfoAsync();

                // Update UI on main thread
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Both lists are cleared and refilled in the order the service returns them,
                    // newest first.
                    RecoverProjects.Clear();
                    BackupProjects.Clear();

                    foreach (var project in recoverProjects)
                    {
                        RecoverProjects.Add(project);
                    }

                    foreach (var project in backupProjects)
                    {
                        BackupProjects.Add(project);
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures are shown to the user instead of escaping, since neither the
                // constructor nor the command observes this task.
                MessageBox.Show($"Error refreshing projects: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GenerateSupportFile()
        {
            // Guards against a second run if Execute is called while one is in progress,
            // independent of CanExecute.
            if (IsGenerating)
                return;

            // The two selections exclude each other, so at most one is non-null here.
            var selectedProject = this.SelectedRecoverProject ?? this.SelectedBackupProject;
            if (selectedProject == null)
                return;

            try
            {
                // Set before the dialog opens, so the command stays disabled for the whole dialog;
                // the finally block clears it on cancel, success and exception alike. The
                // suggested name joins the folder name and the local time as yyyyMMdd_HHmmss, so
                // repeated runs on one project get distinct names.
                IsGenerating = true;

                // Show save file dialog
                var saveDialog = new SaveFileDialog
                {
                    Title = "Save Support File",
                    Filter = "Visual Project Files (*.vproj)|*.vproj|All files (*.*)|*.*",
                    DefaultExt = "vproj",
                    FileName = $"Support_{selectedProject.DirectoryName}_{DateTime.Now:yyyyMMdd_HHmmss}.vproj"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    // The service returns false instead of throwing for a malformed folder name, a
                    // missing folder or a failed archive.
                    bool success = _projectDirectoryService.GenerateSupportFile(selectedProject.DirectoryName, saveDialog.FileName);

                    if (success)
                    {
                        MessageBox.Show($"Support file generated successfully!\n\nFile: {saveDialog.FileName}",
                            "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Failed to generate support file. Please check the logs for more information.",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error generating support file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsGenerating = false;
            }
        }

        private bool CanGenerateSupportFile()
        {
            // Mirrors the guards in GenerateSupportFile, so the bound button is disabled exactly
            // when Execute would return at once.
            return !IsGenerating && (SelectedRecoverProject != null || SelectedBackupProject != null);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Adapts a parameterless delegate and an optional predicate to ICommand; the command parameter
    /// is ignored in both members.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers are forwarded to CommandManager.RequerySuggested, so availability is
            // re-read whenever WPF suggests a requery or InvalidateRequerySuggested is called.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object? parameter)
        {
            // With no predicate the command is always available.
            return _canExecute?.Invoke() ?? true;
        }

        public void Execute(object? parameter)
        {
            _execute();
        }
    }
}
