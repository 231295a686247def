/*
 * Closes the undo or redo drop-down when one of its items is clicked. Hovering over an item passes
 * its parsed index to the ShellViewModel's UpdateUndoHighlight or UpdateRedoHighlight, and leaving
 * a list passes -1.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIMain.ViewModels;

namespace UIMain.Views
{
    /// <summary>
    /// Interaction logic for UndoRedoButtons.xaml
    /// </summary>
    public partial class UndoRedoButtons : UserControl
    {
 
        public UndoRedoButtons()
        {
            InitializeComponent();
        }

        private void UndoDropItem_Click(object sender, RoutedEventArgs e)
        {
            // close popup from within button so that drag works on button behind popup
            // normally the popup would close when the mouse is clicked
            UndoDrop.IsOpen = false;
        }

        /// <summary>
        /// Closes the redo popup for the same reason as the undo one.
        /// </summary>
        private void RedoDropItem_Click(object sender, RoutedEventArgs e)
        {
            RedoDrop.IsOpen = false;
        }

        /// <summary>
        /// Index is a string. Nothing happens if it does not parse as an integer or if this
        /// control's DataContext is not a ShellViewModel.
        /// </summary>
        private void UndoItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is ShellViewModel.HistoryItem item &&
                DataContext is ShellViewModel vm &&
                int.TryParse(item.Index, out int index))
            {
                vm.UpdateUndoHighlight(index);
            }
        }

        /// <summary>
        /// -1 is sent only when the pointer leaves the whole list, not between items, so moving
        /// from item to item just updates the index.
        /// </summary>
        private void UndoList_MouseLeave(object sender, MouseEventArgs e)
        {
            if (DataContext is ShellViewModel vm)
            {
                vm.UpdateUndoHighlight(-1);
            }
        }

        private void RedoItem_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.DataContext is ShellViewModel.HistoryItem item &&
                DataContext is ShellViewModel vm &&
                int.TryParse(item.Index, out int index))
            {
                vm.UpdateRedoHighlight(index);
            }
        }

        private void RedoList_MouseLeave(object sender, MouseEventArgs e)
        {
            if (DataContext is ShellViewModel vm)
            {
                vm.UpdateRedoHighlight(-1);
            }
        }
    }
}
