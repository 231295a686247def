/*
 * Embeds a GL render window in a WinForms control hosted inside a WPF user control, and keeps its
 * scene in step with the SymbolDesignerViewModel taken from the DataContext. The render window,
 * camera and mouse-camera logic are not built up front; each Paint retries InitializeOpenGl until
 * the WinForms handle exists and setup succeeds, and error handling rebuilds them unless a startup
 * failure has marked the display as not restartable. Redraws are driven by InvalidateDisplay,
 * which is two-way bound to the model's IsDirty flag: a change triggers Refresh, and the resulting
 * Paint pushes tracked entity changes into the scene and clears the flag. Model events supply
 * camera actions, preview and UI entities, background colours and photometry data, while mouse
 * events on the host go to the camera logic.
 */
using Display;
using Display.Enum;
using Display.Error;
using Display.Math;
using DomainData.Display;
using DomainData.Entity.Products;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using UICore;
using UIDrawing.Controllers;
using UIDrawing.Designer;
using UIToolbars.Photometry;
using Binding = System.Windows.Data.Binding;
using Control = System.Windows.Forms.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace UIDrawing.SymbolDesigner
{
    /// <summary>
    /// Interaction logic for SymbolDesigner.xaml
    /// </summary>
    public partial class SymbolDesigner : UserControl
    {
        #region private fields

        /// <summary>
        /// Null until InitializeOpenGl succeeds, and null again after an error or after unload;
        /// most handlers return early while it is null.
        /// </summary>
        private RenderWindow renderWindow;
        /// <summary>
        /// The WinForms child of winformsHost; its native handle is what RenderWindow renders into.
        /// </summary>
        private readonly GLDisplay _displayTarget;
        private DynamicCamera camera;
        private SymbolDesignerViewModel model;
        /// <summary>
        /// Cleared after a StartUpException or an unexpected setup exception and never set back
        /// here, so from then on the host stays hidden.
        /// </summary>
        private bool canRestartDisplay = true;
        /// <summary>
        /// Built only when a model is present, so the mouse handlers call it null-conditionally.
        /// </summary>
        private MouseCameraLogic cameraMouseLogic;
        /// <summary>
        /// Stays the default colour until initialisation reads the model's BackgroundColor.
        /// </summary>
        private ColorRGBA backgroundColor = new ColorRGBA();

        #endregion

        #region constructors and destructors

        /// <summary>
        /// Wires every host event once; the render window is not created here because the first
        /// Paint does that after checking IsHandleCreated.
        /// </summary>
        public SymbolDesigner()
        {
            InitializeComponent();
            // The cast throws if the XAML host's child is not a GLDisplay.
            _displayTarget = (GLDisplay)winformsHost.Child;
            _displayTarget.Resize += _displayTarget_Resize;
            _displayTarget.Paint += displayTarget_Paint;
            _displayTarget.MouseWheel += displayTarget_MouseWheel;
            _displayTarget.MouseDown += displayTarget_MouseDown;
            _displayTarget.MouseMove += displayTarget_MouseMove;
            _displayTarget.MouseUp += displayTarget_MouseUp;
            _displayTarget.MouseClick += displayTarget_MouseClick;
            _displayTarget.MouseDoubleClick += _displayTarget_MouseDoubleClick;
            renderTarget.MouseEnter += RenderTarget_MouseEnter;
            // TabStop lets the hosted WinForms control take keyboard focus.
            this._displayTarget.TabStop = true;
            this.Unloaded += SymbolDesigner_Unloaded;
        }

        /// <summary>
        /// Resizes can arrive before initialisation, so the camera logic's window size and the
        /// render viewport are each updated only when present.
        /// </summary>
        private void _displayTarget_Resize(object sender, EventArgs e)
        {
            if (cameraMouseLogic != null)
            {
                cameraMouseLogic.WindowSize = _displayTarget.Size;
            }

            if (renderWindow != null)
            {
                renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
            }
            renderWindow?.Draw();
        }

        /// <summary>
        /// Focusing on mouse enter lets wheel input reach the render target without a click first.
        /// </summary>
        private void RenderTarget_MouseEnter(object sender, EventArgs e)
        {
            renderTarget.Focus();
        }
        #endregion

        #region public properties

        public bool InvalidateDisplay
        {
            get => (bool)GetValue(InvalidateDisplayProperty);
            set => SetValue(InvalidateDisplayProperty, value);
        }

        /// <summary>
        /// The change callback runs on every value change, true or false, so Redraw is called both
        /// when the model becomes dirty and when Paint clears the flag; only a true value makes
        /// Paint sync the scene.
        /// </summary>
        public static readonly DependencyProperty InvalidateDisplayProperty =
            DependencyProperty.Register("InvalidateDisplay", typeof(bool), typeof(SymbolDesigner),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    OnInvalidateDisplayChanged));

        public static void OnInvalidateDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SymbolDesigner)d).Redraw();
        }

        #endregion

        #region public methods

        /// <summary>
        /// Control.Refresh invalidates and paints synchronously, so displayTarget_Paint has run by
        /// the time Redraw returns.
        /// </summary>
        public void Redraw()
        {
            this._displayTarget?.Refresh();
        }
        #endregion

        #region private methods

        /// <summary>
        /// Has two roles: until renderWindow, model and camera all exist, each paint retries
        /// initialisation; afterwards it fits the viewport and, only while InvalidateDisplay is
        /// true, syncs and draws the scene.
        /// </summary>
        private void displayTarget_Paint(object sender, PaintEventArgs e)
        {
            if (renderWindow != null && model != null && camera != null)
            {
                if (_displayTarget != null)
                {
                    renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
                }

                if (InvalidateDisplay)
                {
                    // Overlays and previews are dropped on every dirty redraw; previews come back
                    // through Model_OnPreviewUpdated.
                    renderWindow.View.Overlay_Clear();
                    renderWindow.Scene.Preview_Clear();
                    if (model.entityTracking.HasChanges)
                    {
                        // Partial remove/add lists take precedence; a full clear and reload
                        // happens only without them and when the tracker holds all entities, and
                        // with neither the scene's model content is left as it is.
                        if (model.entityTracking.HasPartialUpdates)
                        {
                            renderWindow.Scene.Model_Delete(model.entityTracking.GetPartialRemoves());
                            renderWindow.Scene.Model_Add(model.entityTracking.GetPartialAdds());
                        }
                        else if (model.entityTracking.HasAllEntities())
                        {
                            renderWindow.Scene.Model_Clear();
                            renderWindow.Scene.Model_Add(model.entityTracking.GetAllEntities());
                        }
                    }
                    renderWindow.Scene.Selected_Clear();

                    renderWindow.Draw();
                    // DrawComplete is called only after Draw, so the tracker is told once the
                    // changes have been rendered.
                    model.entityTracking.DrawComplete();

                    // Clearing IsDirty ends the dirty state; through the binding made in
                    // InitializeOpenGl, later paints skip the scene sync until the model marks
                    // itself dirty again.
                    model.IsDirty = false;
                }
            }
            else
            {
                InitializeOpenGl();
            }
        }

        /// <summary>
        /// Runs only once the WinForms handle exists. Steps in order: read the model, create the
        /// render window on the handle, build the camera, fit the viewport, set the initial view,
        /// projection, background and display mode, draw, then bind IsDirty, hook view and preview
        /// events and zoom to the model's bounds.
        /// </summary>
        private void InitializeOpenGl()
        {
            if (_displayTarget.IsHandleCreated)
            {
                try
                {
                    // The shader folder under common application data is created when missing, and
                    // its path is handed to RenderWindow.
                    var shaderDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalrotra Brands", "Visual Lighting", "3.0", "Symbol Designer");
                    if (!Directory.Exists(shaderDir))
                    {
                        Directory.CreateDirectory(shaderDir);
                    }

                    model = DataContext as SymbolDesignerViewModel;
                    if (model != null)
                    {
                        // Removing before adding keeps a single handler per event when
                        // initialisation runs again after an error.
                        model.SymbolChanged -= Model_SymbolChanged;
                        model.SymbolChanged += Model_SymbolChanged;
                        model.ThemeChanged -= Model_ThemeChanged;
                        model.ThemeChanged += Model_ThemeChanged;
                        // Reads BackgroundColor as three components; fewer entries cause an
                        // exception that lands in the catch below.
                        backgroundColor = new ColorRGBA(model.BackgroundColor[0], model.BackgroundColor[1],
                            model.BackgroundColor[2]);
                    }

                    renderWindow = new RenderWindow(_displayTarget.Handle, shaderDir);
                    renderWindow.ErrorHandler.OnError -= ErrorHandler_OnError;
                    renderWindow.ErrorHandler.OnError += ErrorHandler_OnError;
                    camera = new DynamicCamera(new OpenGLRenderWindow(renderWindow));
                    renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
                    camera.ViewByAngle(30, 60);
                    // Passing false starts the view in orthographic projection.
                    renderWindow.SetPerspective(false);
                    renderWindow.SetBackgroundColor(backgroundColor);
                    SetDisplayMode();
                    renderWindow.Draw();

                    // Publishes the new camera to the model; SetModelCamera does nothing if the
                    // model is null.
                    SetModelCamera();

                    if (model != null)
                    {
                        cameraMouseLogic = new MouseCameraLogic(camera, _displayTarget.Size, model.AppSettings);

                        // bind up the invalidate property
                        var bindingInvalidate = new Binding("IsDirty");
                        bindingInvalidate.Source = model;
                        bindingInvalidate.Mode = BindingMode.TwoWay;
                        bindingInvalidate.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        // Binds InvalidateDisplay to the model's IsDirty in both directions, so
                        // marking the model dirty triggers a redraw and Paint's reset reaches the
                        // model.
                        SetBinding(InvalidateDisplayProperty, bindingInvalidate);

                        model.ViewChanged -= Model_ViewChanged;
                        model.ViewChanged += Model_ViewChanged;
                        model.OnPreviewUpdated -= Model_OnPreviewUpdated;
                        model.OnPreviewUpdated += Model_OnPreviewUpdated;

                        model.UpdateBounds();
                        camera.ZoomAllAnimate();
                    }
                }
                catch (Exception ex)
                {
                    // A failed setup leaves renderWindow and camera null, so the next Paint tries
                    // again.
                    renderWindow?.Dispose();
                    renderWindow = null;
                    camera = null;
                    // These three types reach HandleException, which returns at once for them, so
                    // the display simply retries on a later paint; any other exception stops
                    // restarts and hides the host.
                    if (ex is WarningException || ex is BadDataException || ex is ShaderException)
                    {
                        HandleException(ex);
                    }
                    else
                    {
                        canRestartDisplay = false;
                        winformsHost.Visibility = Visibility.Hidden;
                    }
                }
            }
            else
            {
                // Without a handle nothing is built; if restarts are blocked the host is kept
                // hidden.
                if (!canRestartDisplay)
                {
                    winformsHost.Visibility = Visibility.Hidden;
                }
            }
        }

        private void ErrorHandler_OnError(Exception ex)
        {
            // HandleException disposes and rebuilds the render window, so it is passed through
            // ThreadHelper.InvokeIfNecessary rather than run directly from the error event.
            ThreadHelper.InvokeIfNecessary(() => { HandleException(ex); });
        }

        /// <summary>
        /// A StartUpException blocks later restarts; warning, bad-data and shader exceptions leave
        /// the running display as it is; anything else disposes the render window and
        /// re-initialises at once.
        /// </summary>
        private void HandleException(Exception ex)
        {
            if (ex is StartUpException)
            {
                canRestartDisplay = false;
            }

            if (ex is WarningException || ex is BadDataException || ex is ShaderException)
            {
                return;
            }

            renderWindow?.Dispose();
            renderWindow = null;
            camera = null;
            InitializeOpenGl();
        }

        // simply resets the scene
        private void Model_SymbolChanged(object sender, EventArgs e)
        {
            renderWindow?.Scene.Model_Clear();
        }

        #region Mouse Events

        /// <summary>
        /// After the wheel zoom, the changed camera is published to the model again.
        /// </summary>
        private void displayTarget_MouseWheel(object sender, MouseEventArgs e)
        {
            if (renderWindow == null)
            {
                return;
            }

            cameraMouseLogic?.MouseWheel(sender, e);
            SetModelCamera();
        }

        private void displayTarget_MouseDown(object sender, MouseEventArgs e)
        {
            if (renderWindow == null)
            {
                return;
            }

            renderWindow.Draw();
            cameraMouseLogic?.MouseDown(sender, e);
        }

        private void displayTarget_MouseUp(object sender, MouseEventArgs e)
        {
            if (renderWindow == null)
            {
                return;
            }

            cameraMouseLogic?.MouseUp(sender, e);
        }

        private void displayTarget_MouseMove(object sender, MouseEventArgs e)
        {
            if (renderWindow == null)
            {
                return;
            }

            cameraMouseLogic?.MouseMove(sender, e);
        }

        private void displayTarget_MouseClick(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Unlike the other mouse handlers, this also needs a camera before forwarding.
        /// </summary>
        private void _displayTarget_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (renderWindow == null || camera == null)
            {
                return;
            }

            cameraMouseLogic?.MouseDoubleClick(sender, e);
        }

        #endregion

        /// <summary>
        /// Only a three-byte array is accepted, for example {30, 30, 30} becomes ColorRGBA(30, 30,
        /// 30); the field backgroundColor is not updated, so a rebuild takes its colour from the
        /// model again.
        /// </summary>
        private void Model_ThemeChanged(object sender, byte[] e)
        {
            if (e == null || e.Length != 3)
            {
                return;
            }
            renderWindow?.SetBackgroundColor(new ColorRGBA(e[0], e[1], e[2]));
            model?.UpdateBounds();
            renderWindow?.Draw();
        }

        private void Model_ViewChanged(object sender, DisplayState e)
        {
            if (renderWindow == null)
            {
                return;
            }

            ProcessViewChanges(e);
        }

        /// <summary>
        /// A camera action is applied first and the camera is republished whenever one is given;
        /// the workplane normal and point are applied independently, so args with only
        /// WorkplanePoint set just move the focus point.
        /// </summary>
        private void ProcessViewChanges(DisplayState args)
        {
            if (renderWindow == null || camera == null)
            {
                return;
            }

            if (args.CameraAction != null)
            {
                if (args.CameraAction != null)
                {
                    switch (args.CameraAction)
                    {
                        case CameraAction.ZoomAll:
                            camera.ZoomAllAnimate();
                            renderWindow.Draw();
                            break;
                        case CameraAction.GoToCameraView:
                            // The preset view is used only when PresetView is set; GetViewAngles
                            // supplies the two angles.
                            if (args.PresetView != null)
                            {
                                var angles = args.GetViewAngles();
                                camera.GoToViewAngles(angles.X, angles.Y);
                            }
                            break;
                        case CameraAction.TogglePerspective:
                            camera.SetPerspective(!camera.InPerspective);
                            renderWindow.Draw();
                            break;
                        case CameraAction.WindowPortion:
                            break;
                        case CameraAction.ZoomToBounds:
                            if (args.ViewBounds != null)
                            {
                                camera.ZoomBoundsAnimate(args.ViewBounds);
                            }

                            break;
                        case CameraAction.ZoomClippingBounds:
                            if (args.ClippingBounds != null)
                            {
                                camera.ZoomBoundsAnimate(args.ClippingBounds);
                            }

                            break;
                        // Applies perspective, position, orientation and finally view bounds; the
                        // direction is applied only when an up vector is also given.
                        case CameraAction.SetViewBounds:
                            if (args.IsPerspective != null)
                            {
                                camera.SetPerspective(args.IsPerspective.Value);
                            }

                            if (args.CameraPosition != null)
                            {
                                camera.CameraLocation = args.CameraPosition.Value.XYZToDisplay();
                            }

                            if (args.CameraDirection != null)
                            {
                                if (args.CameraUp != null)
                                {
                                    camera.SetCamera(args.CameraDirection.Value.XYZToDisplay(),
                                        args.CameraUp.Value.XYZToDisplay());
                                }
                            }

                            if (args.ViewBounds != null)
                            {
                                camera.ApplyViewBounds(args.ViewBounds);
                            }

                            break;
                    }
                }
                SetModelCamera();
            }

            if (args.WorkplaneNormal != null)
            {
                camera.FocusPlaneNormal = args.WorkplaneNormal.Value.XYZToDisplay();
            }

            if (args.WorkplanePoint != null)
            {
                camera.FocusPoint = args.WorkplanePoint.Value.XYZToDisplay();
            }
        }

        /// <summary>
        /// With no argument or true, edges show as EdgePrimitives; false hides them. The only call
        /// here passes no argument.
        /// </summary>
        private void SetDisplayMode(bool? showEdges = null)
        {
            if (renderWindow == null)
            {
                return;
            }

            renderWindow.SetDollHouse(false);
            renderWindow.Lighting.Ambient_On(true);
            renderWindow.View.Defocus_Blur_Size = new Vector2(3, 3);
            renderWindow.View.Defocus_Color = new ColorRGBA(150, 150, 150);
            renderWindow.SetFaceDisplayMode(FaceDisplayMode.Fill);

            renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.All);

            if (!showEdges.HasValue)
            {
                renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.EdgePrimitives);
            }
            else
            {
                renderWindow.SetEdgeDisplayMode(showEdges.Value ? EdgeDisplayMode.EdgePrimitives : EdgeDisplayMode.None);
            }
        }

        /// <summary>
        /// e.Model fills the preview layer and e.Screen the UI layer; each layer is fully replaced
        /// before a single draw.
        /// </summary>
        private void Model_OnPreviewUpdated(object sender, DisplayList e)
        {
            if (renderWindow == null)
            {
                return;
            }

            renderWindow.Scene.Preview_Clear();
            foreach (var entity in e.Model)
            {
                renderWindow.Scene.Preview_Add(entity);
            }

            renderWindow.Scene.Ui_Clear();
            foreach (var entity in e.Screen)
            {
                renderWindow.Scene.Ui_Add(entity);
            }

            renderWindow.Draw();
        }

        /// <summary>
        /// Both must exist; the model receives the live camera object, not a copy of its state.
        /// </summary>
        private void SetModelCamera()
        {
            if (model != null && camera != null)
            {
                model.CurrentCamera = camera;
            }
        }

        #endregion

        /// <summary>
        /// Only the render window is disposed; camera and mouse logic stay, and a later Paint with
        /// a handle builds a new window.
        /// </summary>
        private void SymbolDesigner_Unloaded(object sender, RoutedEventArgs e)
        {
            if (renderWindow != null)
            {
                renderWindow.Dispose();
                renderWindow = null;
            }
        }

        /// <summary>
        /// Each view model set as DataContext gets its PhotometryChanged event wired to the
        /// photometry panel.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SymbolDesignerViewModel viewModel = DataContext as SymbolDesignerViewModel;
            if (viewModel != null)
            {
                viewModel.PhotometryChanged += Model_PhotometryChanged;
            }
        }

        private void Model_PhotometryChanged(object sender, BaseProductDefinition e)
        {
            // Every change builds a new PhotometryViewModel for the panel.
            PhotometryView.DataContext = new PhotometryViewModel(e);
        }

        private void winformsHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Deferred at Render priority so it runs after layout has resized the hosted control;
            // Invalidate plus Update forces a synchronous paint before the final draw.
            Dispatcher.InvokeAsync(() =>
            {
                if (renderWindow != null)
                {
                    if (_displayTarget != null)
                    {
                        renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
                        _displayTarget.Invalidate();
                        _displayTarget.Update();
                        renderWindow.Draw();
                    }
                }
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void OuterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Caps the right column so the main column keeps its minimum, e.g. 1200 − 250 − 5 −
            // 400 = 545; if the right column's minimum is 600, the cap becomes 600 instead.
            double width = OuterGrid.ActualWidth - LeftColumn.ActualWidth - RightPanelSplitter.ActualWidth - MainColumn.MinWidth;
            if (width < RightColumn.MinWidth)
            {
                width = RightColumn.MinWidth;
            }
            RightColumn.MaxWidth = width;
        }
    }
}
