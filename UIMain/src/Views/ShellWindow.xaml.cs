/*
 * Keeps the main window's position, size and maximized flag in the ShellViewModel's Settings, and
 * reapplies them when the view model is assigned and again when the window loads. Location and
 * size changes are written back to Settings unless _saveSettings is false, which the code sets
 * while it moves the window itself. Maximize, minimize and restore go through WindowSizeHelper.
 * State changes end in SyncMaximizeState, which copies the state to the view model and refreshes
 * the Windows 11 corner style. On load, the window also creates the tutorial overlay window.
 */
using System;
using System.Drawing;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;
using UICore;
using UIMain.ViewModels;
using Application = System.Windows.Application;
using DragEventArgs = System.Windows.DragEventArgs;
using Visual = System.Windows.Media.Visual;
using Visual3D = System.Windows.Media.Media3D.Visual3D;
using System.Windows.Media;
using System.Windows.Controls;
using UIToolbars;

namespace UIMain.Views
{
    /// <summary>
    /// Interaction logic for ShellWindow.xaml
    /// </summary>
    public partial class ShellWindow : Window
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Created on the first Loaded only; the null check in Window_Loaded stops a second overlay
        /// if Loaded fires again.
        /// </summary>
        private TutorialOverlayWindow? _tutorialOverlayWindow;

        /// <summary>
        /// Attribute id passed to DwmSetWindowAttribute; only the corner preference is used.
        /// </summary>
        private enum DWMWINDOWATTRIBUTE
        {
            DWMWA_WINDOW_CORNER_PREFERENCE = 33
        }

        /// <summary>
        /// ApplyRoundedCorners picks DONOTROUND when maximized and ROUND otherwise.
        /// </summary>
        private enum DWM_WINDOW_CORNER_PREFERENCE
        {
            DWMWCP_DEFAULT = 0,
            DWMWCP_DONOTROUND = 1,
            DWMWCP_ROUND = 2,
            DWMWCP_ROUNDSMALL = 3
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// With PreserveSig = false, a failing HRESULT becomes an exception, which
        /// ApplyRoundedCorners catches and logs.
        /// </summary>
        [DllImport("dwmapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void DwmSetWindowAttribute(IntPtr hwnd, DWMWINDOWATTRIBUTE attribute, ref DWM_WINDOW_CORNER_PREFERENCE pvAttribute, uint cbAttribute);

        /// <summary>
        /// Ratio of physical pixels to device-independent units on the primary screen, set in
        /// Window_Loaded. Until then it stays 1.
        /// </summary>
        double _scaling = 1;
        /// <summary>
        /// While false, OnLocationChanged and OnRenderSizeChanged skip writing to Settings, so
        /// bounds set by code are not stored as user changes.
        /// </summary>
        bool _saveSettings = true;
        
        public ShellWindow( ILogger logger )
        {
            _logger = logger;
            InitializeComponent();

            DataContextChanged += ShellWindow_DataContextChanged;
            StateChanged += ShellWindow_StateChanged;
            SideButtonColumn.Width = GridLength.Auto;
        }

        private void ShellWindow_StateChanged(object? sender, EventArgs e)
        {
            if (DataContext is ShellViewModel viewModel)
            {
                // A change from maximized to normal that the view model has not yet recorded is
                // routed through WindowSizeHelper.Restore before the new state is stored.
                if (viewModel.WindowState == WindowState.Maximized && WindowState == WindowState.Normal)
                { // restore to previous size
                    WindowSizeHelper.Restore(this);
                }
                viewModel.WindowState = WindowState;
            }

            // Runs even without a ShellViewModel, so the corner style still follows the state.
            SyncMaximizeState();
        }

        private void ShellWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is ShellViewModel viewModel)
            {
                RecallWindowSizeSettings(viewModel);
                MinHeight = 100;
                MinWidth = 200;
            }
        }

        protected override void OnLocationChanged( EventArgs e )
        {
            base.OnLocationChanged(e);
            // Values are truncated when stored, e.g. a Left of 120.6 becomes 120.
            if (_saveSettings && DataContext is ShellViewModel viewModel)
            {
                viewModel.Settings.WindowTop = (int) Top;
                viewModel.Settings.WindowLeft = (int) Left;
            }
        }

        protected override void OnRenderSizeChanged( SizeChangedInfo sizeInfo )
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Sizes are not stored while maximized, so Settings keep the restore size that
            // SyncMaximizeState reapplies after leaving maximized.
            if (_saveSettings && DataContext is ShellViewModel viewModel && WindowState != WindowState.Maximized)
            {
                if (sizeInfo.WidthChanged)
                {
                    viewModel.Settings.WindowWidth = (int)Width;
                }
                if (sizeInfo.HeightChanged)
                {
                    viewModel.Settings.WindowHeight = (int)Height;
                }
            }
        }

        /// <summary>
        /// Saving is off during these assignments because setting Top raises LocationChanged. With
        /// saving on, that would store the current Left into WindowLeft before the stored value is
        /// read on the next line. MoveIntoView needs the native handle and the scaling set on load,
        /// so it runs only once the window is loaded.
        /// </summary>
        private void RecallWindowSizeSettings( ShellViewModel viewModel )
        {
            _saveSettings = false;
            Width =  viewModel.Settings.WindowWidth;
            Height = viewModel.Settings.WindowHeight;
            Top = viewModel.Settings.WindowTop;
            Left = viewModel.Settings.WindowLeft;
            _saveSettings = true;
            if (IsLoaded)
            {
                MoveIntoView();
            }
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeState();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowSizeHelper.Minimize(this);
        }

        private void ToggleMaximizeState()
        {
            // Saving is off while the helper changes state, so maximized bounds are not recorded
            // as the restore bounds.
            _saveSettings = false;

            if (WindowState == WindowState.Maximized)
            {
                WindowSizeHelper.Restore(this);
            }
            else
            {
                WindowSizeHelper.Maximize(this);
            }

            SyncMaximizeState();
            _saveSettings = true;
        }

        private void SyncMaximizeState()
        {
            if (DataContext is ShellViewModel viewModel)
            {
                // The live IsMaximized flag and the persisted WindowMaximized always get the same
                // value.
                viewModel.IsMaximized = viewModel.Settings.WindowMaximized = WindowState == WindowState.Maximized;
                // Any state other than maximized, minimized included, reapplies the stored restore
                // bounds.
                if (WindowState != WindowState.Maximized)
                {
                    RecallWindowSizeSettings(viewModel);
                }
            }

            ApplyRoundedCorners();
        }

        private void WindowDrag( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            // Presses that start inside an UndoRedoButtons control are left to that control, so
            // its buttons keep their clicks.
            UndoRedoButtons? undoRedoAncestor = FindVisualAncestor<UndoRedoButtons>(source);
            if (undoRedoAncestor != null)
            {
                return;
            }
            // A left double-click toggles maximize. Any other press releases mouse capture and
            // sends a fixed message to SendMessage for this window's native handle.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
            {
                ToggleMaximizeState();
            } else
            {
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(this).Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Walks one step up from any element. VisualTreeHelper.GetParent only accepts Visual or
        /// Visual3D, so content elements such as text runs use their logical Parent, and anything
        /// else falls back to LogicalTreeHelper.
        /// </summary>
        private static DependencyObject? GetParent( DependencyObject child )
        {
            DependencyObject? parent;
            if (child is Visual || child is Visual3D)
            {
                parent = VisualTreeHelper.GetParent(child);
            }
            else if (child is FrameworkContentElement contentElement)
            {
                parent = contentElement.Parent;
            }
            else
            {
                parent = LogicalTreeHelper.GetParent(child);
            }

            return parent;
        }

        /// <summary>
        /// The native handle first exists here, so the WindowSizeHelper hook is added now rather
        /// than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized( EventArgs e )
        {
            base.OnSourceInitialized(e);
            WindowSizeHelper.AddMaximizeHook(this);
        }

        /// <summary>
        /// Order matters here. _scaling is computed before the saved maximize state is reapplied,
        /// MoveIntoView then uses it, and SyncMaximizeState finally records the state and reapplies
        /// the stored bounds when not maximized.
        /// </summary>
        private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            ApplyRoundedCorners();

            if (DataContext is ShellViewModel viewModel)
            {
                viewModel.ApplySettings();
                // An integer pixel width divided by a double DIP width gives a double ratio, e.g.
                // 2880 / 1920 = 1.5.
                _scaling = Screen.PrimaryScreen.Bounds.Width / SystemParameters.PrimaryScreenWidth;

                if (viewModel.Settings.WindowMaximized)
                {
                    WindowSizeHelper.Maximize(this);
                }
                else
                {
                    WindowSizeHelper.Restore(this);
                }
                MoveIntoView();
                SyncMaximizeState();

                if (_tutorialOverlayWindow == null)
                {
                    _tutorialOverlayWindow = new TutorialOverlayWindow(this, viewModel.Tutorial);
                }
            }
        }

        private void ApplyRoundedCorners()
        {
            // The corner preference exists from build 22000 onward, so the call is skipped on
            // older builds.
            if (Environment.OSVersion.Version.Build < 22000)
                return;

            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                DWM_WINDOW_CORNER_PREFERENCE preference = WindowState == WindowState.Maximized
                    ? DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_DONOTROUND
                    : DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND;

                // The size given is that of an int, matching the int-backed enum passed by
                // reference.
                DwmSetWindowAttribute(
                    handle,
                    DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE,
                    ref preference,
                    sizeof(int));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to set DWM window corner preference.");
            }
        }

        /// <summary>
        /// The working area is in physical pixels and is divided by _scaling to compare with the
        /// window's DIP coordinates. A window past the bottom or right edge moves to the top or
        /// left edge, not back by the overlap. Example: at 1.5 with a working area 2160 pixels
        /// high, Top 1000 plus Height 600 exceeds 1440, so Top becomes 0.
        /// </summary>
        private void MoveIntoView()
        {
            // fit window within working area
            Rectangle workingArea = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;

            if (Top < workingArea.Top / _scaling)
            {
                Top = workingArea.Top / _scaling;
            }
            else if (Top + Height > workingArea.Bottom / _scaling)
            {
                Top = workingArea.Top / _scaling;
            }

            if (Left < workingArea.Left / _scaling)
            {
                Left = workingArea.Left / _scaling;
            }
            else if (Left + Width > workingArea.Right / _scaling)
            {
                Left = workingArea.Left / _scaling;
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address; any failure to launch is swallowed, so
        /// the click then has no effect.
        /// </summary>
        private void ImageButton_Click( object sender, RoutedEventArgs e )
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = @"https://www.vendor.example/links/linkRedirect.aspx?linkid=3001",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch
            {
            }
        }
    }
}
