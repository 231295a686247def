using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace UIMain.Views
{
    /// <summary>
    /// Transparent window owned by the shell window that hosts the tutorial overlay.
    /// It follows the owner's position, size and minimized state and closes
    /// together with it.
    /// </summary>
    public partial class TutorialOverlayWindow : Window
    {
        private readonly Window _owner;
        private readonly ViewModels.TutorialOverlayViewModel _viewModel;
        private bool _wantsVisible;

        /// <summary>
        /// WinAPI constants for hit test messages.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTTRANSPARENT = -1;

        public TutorialOverlayWindow(Window owner, ViewModels.TutorialOverlayViewModel viewModel)
        {
            InitializeComponent();

            // Both arguments are required; the constructor subscribes to events on each of them.
            _owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
            _viewModel = viewModel ?? throw new System.ArgumentNullException(nameof(viewModel));

            Owner = _owner;

            _viewModel.StepChanged += ViewModel_StepChanged;

            OverlayView.DataContext = _viewModel;

            _owner.LocationChanged += (_, _) => SyncBoundsToOwner();
            _owner.SizeChanged += (_, _) => SyncBoundsToOwner();
            _owner.StateChanged += Owner_StateChanged;
            // The overlay closes with the owner; the owner's handlers hold it until then.
            _owner.Closed += (_, _) => Close();

            SyncVisibility();
        }

        private void ViewModel_StepChanged(object? sender, System.EventArgs e)
        {
            // StepChanged may be raised on another thread; showing and hiding must run on this
            // window's thread.
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(SyncVisibility);
                return;
            }

            SyncVisibility();
        }

        private void Owner_StateChanged(object? sender, System.EventArgs e)
        {
            if (_owner.WindowState == WindowState.Minimized)
            {
                Hide();
                return;
            }

            // Restoring from minimized shows the overlay again only if a step was open.
            if (_wantsVisible)
            {
                SyncBoundsToOwner();
                Show();
            }
        }

        /// <summary>
        /// Shows the overlay window when a step is active, hides it otherwise.
        /// Also hides it when the owner window is minimized.
        /// </summary>
        private void SyncVisibility()
        {
            // Remembered so a restore from minimized knows whether to show again.
            _wantsVisible = _viewModel.IsOpen;

            if (_wantsVisible && _owner.WindowState != WindowState.Minimized)
            {
                SyncBoundsToOwner();
                Show();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Matches this window's bounds to the owner's position and actual size;
        /// the overlay drawing relies on the overlay window covering the owner exactly.
        /// </summary>
        private void SyncBoundsToOwner()
        {
            // A maximized window reports its restore position in Left and Top, so the real
            // position is read from the native window instead.
            if (_owner.WindowState == WindowState.Maximized && TryGetOwnerTopLeft(out Point ownerTopLeft))
            {
                Left = ownerTopLeft.X;
                Top = ownerTopLeft.Y;
            }
            else
            {
                Left = _owner.Left;
                Top = _owner.Top;
            }
            // ActualWidth and ActualHeight are used because the overlay has to cover the owner's
            // real rendered size.
            Width = System.Math.Max(_owner.ActualWidth, 0);
            Height = System.Math.Max(_owner.ActualHeight, 0);
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                source.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Window message hook for mouse routing.
        /// Lets mouse input pass through the highlighted area to the window below.
        /// </summary>
        private System.IntPtr WndProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            // Returning HTTRANSPARENT for points inside the highlight makes the system send mouse
            // input to the window below, so the highlighted control can be clicked.
            if (msg == WM_NCHITTEST)
            {
                Point screenPoint = new Point(GetXLParam(lParam), GetYLParam(lParam));
                if (OverlayView.CurrentHighlightScreenBounds is { } bounds && bounds.Contains(screenPoint))
                {
                    handled = true;
                    return (System.IntPtr)HTTRANSPARENT;
                }
            }

            return System.IntPtr.Zero;
        }

        /// <summary>
        /// The low and high 16 bits of lParam are the screen x and y. Casting to short keeps
        /// negative values on monitors left of or above the primary one.
        /// </summary>
        private static int GetXLParam(System.IntPtr lParam) => (short)(long)lParam;
        private static int GetYLParam(System.IntPtr lParam) => (short)((long)lParam >> 16);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(System.IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// Reads the owner's actual top-left corner from its native window and converts it to
        /// device-independent units.
        /// </summary>
        private bool TryGetOwnerTopLeft(out Point topLeft)
        {
            topLeft = default;
            System.IntPtr hwnd = new WindowInteropHelper(_owner).Handle;
            if (hwnd == System.IntPtr.Zero || !GetWindowRect(hwnd, out RECT rect))
            {
                return false;
            }

            Point point = new Point(rect.Left, rect.Top);
            if (PresentationSource.FromVisual(_owner)?.CompositionTarget is { } target)
            {
                point = target.TransformFromDevice.Transform(point);
            }

            topLeft = point;
            return true;
        }
    }
}
