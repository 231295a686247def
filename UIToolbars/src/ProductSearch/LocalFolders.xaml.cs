/*
 * Code-behind for a local IES folder list that routes user actions to the LocalFolderViewModel in
 * DataContext: opening a folder item, removing one from its context menu, importing picked .ies
 * files and adding a picked directory. Each handler takes its target from the sender's DataContext
 * or from a dialog result, and does nothing if the DataContext is another type.
 */
using System.Windows;
using System.Windows.Controls;
using UIToolbars.ProductSearch.Local;
using static UIToolbars.ProductSearch.Local.LocalFolderViewModel;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Interaction logic for LocalFolders.xaml
/// </summary>
public partial class LocalFolders : UserControl
{
    public LocalFolders()
    {
        InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LocalFolderViewModel viewModel &&
            sender is Button button &&
            button.DataContext is IesFolder ies)
        {
            viewModel.PanelItemSelected(ies);
        }
    }

    private void AddFileBtn_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select an IES File",
            Filter = "IES Files (*.ies)|*.ies",
            DefaultExt = ".ies",
            CheckFileExists = true,
            CheckPathExists = true,
            Multiselect = true
        };

        // The dialog is shown before the view model is checked. With Multiselect on, FileNames
        // holds every chosen path, and all of them are imported in one call.
        if (openFileDialog.ShowDialog() == true &&
            DataContext is LocalFolderViewModel viewModel)
        {
            viewModel.ImportLocalFiles(openFileDialog.FileNames);
        }
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is LocalFolderViewModel viewModel &&
            sender is MenuItem button &&
            button.DataContext is IesFolder ies)
        {
            viewModel.RemoveDirectory(ies);
        }
    }

    private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        // The using declaration disposes the WinForms folder dialog when the handler returns. A
        // blank selected path is skipped.
        using var fbd = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select a folder to add",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
            !string.IsNullOrWhiteSpace(fbd.SelectedPath))
        {
            var folderPath = fbd.SelectedPath;

            if (DataContext is LocalFolderViewModel viewModel)
                viewModel.AddDirectory(folderPath);
        }
    }
}
