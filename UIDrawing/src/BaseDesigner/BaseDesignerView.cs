/*
 * Hosts an OpenGL render window inside a WPF control through a WinForms display target and keeps
 * it in step with a BaseDesignerViewModel. Setup is lazy: the target's Paint handler calls
 * InitializeOpenGl while the render window, model or camera is missing, and that call builds the
 * views, camera and mouse logic and binds the model's IsDirty to InvalidateDisplay. From then on,
 * a change of IsDirty refreshes the target, and Paint pushes tracked entity changes, the selection
 * and any pending zoom into the scene before clearing IsDirty again. Model events (preview, theme,
 * selection, minimap, view state, reset) and mouse or key input from the target change the scene
 * and camera directly. Errors dispose the render window and retry setup until a StartUpException
 * turns restarts off.
 */
using Display;
using Display.AttributeSystem;
using Display.Entities;
using Display.Enum;
using Display.Error;
using Display.Math;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using UICore;
using UICore.Events;
using UIDrawing.Controllers;
using UIDrawing.Designer;
using Arc = Display.Entities.Arc;
using Arrow = Display.Entities.Arrow;
using Edge = Display.Entities.Edge;
using LineStyle = Display.AttributeSystem.LineStyle;

namespace UIDrawing.BaseDesigner;

/// <summary>
/// New BaseDesignerView to handle interaction and UI between WPF and OpenGL display
/// </summary>
public abstract class BaseDesignerView : UserControl
{
    /// <summary>
    /// Added to the distance of every clipping plane, on both sides of a box, in both the
    /// axis-aligned and the oriented clipping paths.
    /// </summary>
    private const float EPSILON = 0.001f;

    #region Properties

    #region  Dependency Properties

    /// <summary>
    /// WPF communication for Display redraw
    /// </summary>
    public static readonly DependencyProperty InvalidateDisplayProperty = DependencyProperty.Register(
            nameof(InvalidateDisplay), typeof(bool), typeof(BaseDesignerView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnInvalidateDisplayChanged)
        );

    /// <summary>
    /// WPF communication - Redraw display
    /// </summary>
    public bool InvalidateDisplay
    {
        get => (bool)GetValue(InvalidateDisplayProperty);
        set => SetValue(InvalidateDisplayProperty, value);
    }

    /// <summary>
    /// Static DependencyProperty callback that fires on any change of value, false to true or true
    /// to false. Because InvalidateDisplay is bound one-way to IsDirty, both the model marking
    /// itself dirty and Paint resetting IsDirty to false lead here and refresh the target.
    /// </summary>
    private static void OnInvalidateDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The callback is shared by every instance, so the view is recovered from the sender; any
        // other object type is ignored.
        if (d is BaseDesignerView view)
            view.Redraw();
    }

    #endregion

    #region Container Based Properties (Fixtures / Sheets)

    /// <summary>
    /// Property to hold baseDesignerView model
    /// </summary>
    private protected BaseDesignerViewModel _model;

    /// <summary>
    /// Default defocus color
    /// </summary>
    private readonly ColorRGBA _defocusDefault = new ColorRGBA(150, 150, 150);

    #endregion

    #region Display Properties

    /// <summary>
    /// RenderWindow that handles communication between Display and the BaseDesignerView
    /// </summary>
    private protected RenderWindow _renderWindow;
    /// <summary>
    /// When true, SetUpViews adds the triad view and scene, resizing keeps it square, and a theme
    /// change rebuilds its arrows. Nothing in this class assigns it, but derived classes can,
    /// because it is private protected.
    /// </summary>
    private protected Boolean _showTriad;
    /// <summary>
    /// WinForms control whose window handle the render window draws into. Every paint, resize,
    /// mouse and key event handled below comes from it, and it is supplied by
    /// SetViewDefinedComponents.
    /// </summary>
    private GLDisplay _displayTarget;
    private WindowsFormsHost _winformsHost;
    private DynamicCamera _camera;
    private MouseCameraLogic _cameraMouseLogic;
    private MousePickingLogic _pickingMouseLogic;
    private Popup _commandLinePopup;
    /// <summary>
    /// Cached by SetUpViews from the model's BackgroundColor. The BackgroundColor display mode uses
    /// it as the defocus colour.
    /// </summary>
    private ColorRGBA _backgroundColor;

    #endregion

    #region XAML Keypress Handling

    /// <summary>
    /// Shift Key Check - Used to flag a shift selection when mouse is clicked
    /// </summary>
    public Boolean ShiftKeyPressed { get; internal set; }

    /// <summary>
    /// Control Key Check - Not applicable at this moment
    /// </summary>
    public Boolean ControlKeyPressed { get; internal set; }

    /// <summary>
    /// Alt Key Check - Not applicable at this moment
    /// </summary>
    public Boolean AltKeyPressed { get; internal set; }

    #endregion

    #endregion

    /// <summary>
    /// Initializes main components of the BaseDesignerView. Must be called in the child UserControl constructor (VisualizationDesignerView or FixtureDesignerView)
    /// </summary>
    private protected void SetViewDefinedComponents(WindowsFormsHost winformsHost, GLDisplay renderTarget, Popup commandLinePopup)
    {
        // Only stores the references. No display work happens until the first Paint finds the
        // target's handle created and calls InitializeOpenGl.
        _winformsHost = winformsHost;
        _displayTarget = renderTarget;
        _commandLinePopup = commandLinePopup;
    }

    /// <summary>
    /// Initilize methods used to build the OpenGL
    /// </summary>
    private void InitializeOpenGl()
    {
        // OpenGL Display initialization    
        if (_displayTarget is { IsHandleCreated: true } && _canRestartDisplay)
        {
            // Runs only once the WinForms handle exists and restarts are still allowed. The whole
            // setup sits in one try, so a failure part-way through disposes the half-built render
            // window and nulls it and the camera, which sends the next Paint back here.
            try
            {
                // Create a generated directory
                var directoryParts = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Contoso Fixtures",
                    "Visual Lighting",
                    "3.0",
                    "Visual Designer"
                };

                // Path.Combine joins the parts under the machine-wide application data folder. The
                // folder is created only when missing and is then handed to RenderWindow as its
                // generated directory.
                var generateDirectory = Path.Combine(directoryParts);
                if (!Directory.Exists(generateDirectory))
                    Directory.CreateDirectory(generateDirectory);

                // DataContext is read now rather than at construction, so the view model must be
                // assigned before the first paint. If it is not a BaseDesignerViewModel, _model
                // stays null: the mouse logic, binding and events are skipped, and because Paint
                // needs a model to draw, each later paint comes back here.
                _model = DataContext as BaseDesignerViewModel;
                _renderWindow = new RenderWindow(_displayTarget.Handle, generateDirectory);
                // Order of subscriptions and instantiation is important (from testing)
                _renderWindow.ErrorHandler.OnError -= ErrorHandler_OnError;
                // Removing before adding leaves exactly one subscription, even when this setup
                // runs again after an error.
                _renderWindow.ErrorHandler.OnError += ErrorHandler_OnError;
                // Built with a fresh MiniMapSettings before the camera exists. A later
                // MiniMapChanged event rebuilds the views with the model's own settings.
                SetUpViews(new MiniMapSettings());
                _camera = new DynamicCamera(new OpenGLRenderWindow(_renderWindow));
                // Sizes the render window to the target's client area, so the first draw and the
                // starting view use the real pixel dimensions.
                _renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
                // Starts the camera at a fixed angled view. The next call turns perspective off.
                _camera.ViewByAngle(30.0, 60.0);

                _renderWindow.SetPerspective(false);
                // Shaded is the starting display mode. ProcessViewChanges and MiniMapChanged can
                // replace it later.
                SetDisplayMode(DomainData.Display.DisplayMode.Shaded);

                _renderWindow.Draw();
                // Publishes the new camera to the model once the first draw has happened.
                SetModelCamera();

                // Mouse logic initialization
                if (_model is not null)
                {
                    // Camera Mouse Logic
                    _cameraMouseLogic = new MouseCameraLogic(_camera, _displayTarget.Size, _model.AppSettings);

                    // Picking Mouse Logic
                    _pickingMouseLogic?.Dispose();
                    // Any picking logic left from an earlier attempt is disposed above before this
                    // one replaces it. Cursor changes it requests are applied straight to the
                    // WinForms target.
                    _pickingMouseLogic = new MousePickingLogic(_renderWindow, _model, _camera);
                    _pickingMouseLogic.CursorChangeRequested += ((object s, System.Windows.Forms.Cursor cursor) => { _displayTarget.Cursor = cursor; });

                    // Bind IsDirty property
                    Binding invalidationBinding = new Binding(nameof(BaseDesignerViewModel.IsDirty))
                    {
                        Source = _model,
                        Mode = BindingMode.OneWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    };
                    // From here on, setting the model's IsDirty flips InvalidateDisplay, and its
                    // change callback calls Redraw.
                    BindingOperations.SetBinding(this, InvalidateDisplayProperty, invalidationBinding);

                    // Subscribe to model events
                    UnsubscribeModelEvents();
                    // Unsubscribing first keeps one handler per model event when initialisation is
                    // retried on the same model.
                    SubscribeModelEvents();

                    // If tracking already holds the full entity set, the scene is filled now
                    // instead of waiting for a dirty paint. Main entities go in grouped by type,
                    // then working and auxiliary entities, and DrawComplete marks the tracked
                    // state as drawn.
                    if (_model.EntityTracking.HasAllEntities())
                    {
                        _renderWindow.Scene.Model_Clear();
                        AddMainEntitiesByType(_renderWindow.Scene, _model.EntityTracking.GetAllMainEntities());
                        _renderWindow.Scene.Model_Working_Add(_model.EntityTracking.GetAllWorkingEntities());
                        _renderWindow.Scene.Model_Aux_Add(_model.EntityTracking.GetAllAuxEntities());
                        _model.EntityTracking.DrawComplete();
                        _renderWindow.Draw();
                    }

                    // Camera view params for initial zoom
                    _camera.DrawingBounds = _model.DrawingExtents;
                    // Frames the model's drawing extents. Paint repeats this later when the model
                    // sets PendingZoomAllAfterRedraw.
                    _camera.ZoomAllAnimate();
                }
            }
            catch (Exception ex)
            {
                // A StartUpException also turns restarts off, so every later paint takes the else
                // branch and hides the host instead of trying again.
                _model?.HandleDisplayExpception(ex);
                if (ex is StartUpException) _canRestartDisplay = false;
                _renderWindow?.Dispose();
                _renderWindow = null;
                _camera = null;
            }
        }
        else if (!_canRestartDisplay && _winformsHost is not null)
        {
            // if the component has been set to not edit able the WindowsFormsHost will no longer be visible. This needs to be reset if the component is allowed to be interacted with
            _winformsHost.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// Subscribes model events
    /// </summary>
    private protected virtual void SubscribeModelEvents()
    {
        // Derived views can override this to add their own handlers. With no model there is
        // nothing to attach.
        if (_model is null)
            return;

        _model.DisplayDebugOpEvent += Model_DisplayDebugOp;
        _model.FocusRequestedEvent += Model_FocusRequested;
        _model.MiniMapChangedEvent += Model_MiniMapChanged;
        _model.PreviewUpdatedEvent += Model_PreviewUpdated;
        _model.ThemeChangedEvent += Model_ThemeChanged;
        _model.UpdateSelectionEvent += Model_UpdateSelection;
        _model.ViewChangedEvent += Model_ViewChanged;
        _model.DrawingResetEvent += Model_DrawingReset;
    }

    /// <summary>
    /// Must detach exactly the handlers SubscribeModelEvents attaches, so the remove-then-add pair
    /// in InitializeOpenGl never doubles a subscription.
    /// </summary>
    private protected virtual void UnsubscribeModelEvents()
    {
        if (_model is null)
            return;

        _model.DisplayDebugOpEvent -= Model_DisplayDebugOp;
        _model.FocusRequestedEvent -= Model_FocusRequested;
        _model.MiniMapChangedEvent -= Model_MiniMapChanged;
        _model.PreviewUpdatedEvent -= Model_PreviewUpdated;
        _model.ThemeChangedEvent -= Model_ThemeChanged;
        _model.UpdateSelectionEvent -= Model_UpdateSelection;
        _model.ViewChangedEvent -= Model_ViewChanged;
        _model.DrawingResetEvent -= Model_DrawingReset;
    }

    /// <summary>
    /// Routes the model's debug requests to the render window's debug tools. Each call is
    /// null-conditional, so without a render window the request does nothing.
    /// </summary>
    private void Model_DisplayDebugOp(object sender, DisplayDebugOp e)
    {
        switch (e)
        {
            case DisplayDebugOp.Statistics:
                _renderWindow?.Debug_Tools.Log_Display_Statistics();
                break;
            case DisplayDebugOp.VertexBuffers:
                _renderWindow?.Debug_Tools.Log_GroupVBOs();
                break;
            case DisplayDebugOp.DepthBuffer:
                _renderWindow?.Debug_Tools.Save_DepthBuffer();
                break;
            case DisplayDebugOp.FontMap:
                _renderWindow?.Debug_Tools.Save_FontMap();
                break;
            case DisplayDebugOp.TextureAtlases:
                _renderWindow?.Debug_Tools.Save_Textures();
                break;
            case DisplayDebugOp.ExportXML:
                // The export file is written only when the user confirms the save dialog.
                using (var saveFileDialog = new System.Windows.Forms.SaveFileDialog())
                {
                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        _renderWindow?.Debug_Tools.DisplayXML_Export(saveFileDialog.FileName);
                }

                break;
            case DisplayDebugOp.ImportXML:
                using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
                {
                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && _renderWindow is not null)
                    {
                        // Import replaces the scene's model content. The imported scene's bounding
                        // box is converted from display coordinates into a domain BoundingBox and
                        // set as the camera's drawing bounds, so ZoomAllAnimate frames what was
                        // loaded.
                        _renderWindow.Scene.Model_Clear();
                        _renderWindow.Debug_Tools.DisplayXML_Import(openFileDialog.FileName);
                        var boundingBox = _renderWindow.Scene.Get_BoundingBox();
                        var pBox = new DomainData.DrawingEntity.BoundingBox();
                        pBox.Add(Converters.DisplayToXYZ(boundingBox.Min));
                        pBox.Add(Converters.DisplayToXYZ(boundingBox.Max));

                        if (_camera is not null)
                            _camera.DrawingBounds = pBox;

                        _camera?.ZoomAllAnimate();
                    }
                }

                break;
            case DisplayDebugOp.FrameSpeed:
                // The message treats the returned value as milliseconds per frame, so fps is 1000
                // divided by it; for example 20 ms gives 1 / 0.02 = 50 FPS. With no render window
                // both values are null and the message shows them empty.
                Double? time = _renderWindow?.Debug_Tools.Get_DrawSpeed(100);
                Double? fps = 1 / (time / 1000);
                System.Windows.Forms.MessageBox.Show($"Frame average draw {time}ms \r\nFPS {fps:N0}");
                break;
        }
    }

    /// <summary>
    /// Gives keyboard focus to the WinForms target, so the key handlers below receive input.
    /// </summary>
    private void Model_FocusRequested(object sender, EventArgs e) { _displayTarget?.Focus(); }

    /// <summary>
    /// Rebuilds every view with the new minimap settings. Views are cleared and recreated, so the
    /// model's current clipping (applied without its own draw), camera direction and display mode
    /// are applied again afterwards, but only when the model, its camera, the render window and the
    /// camera all exist.
    /// </summary>
    private void Model_MiniMapChanged(object sender, MiniMapSettings e)
    {
        SetUpViews(e);
        if (_model is not null && _model.CurrentCamera is not null && _renderWindow is not null && _camera is not null)
        {
            SetClipping(_model.CurrentCamera.ClippingBounds, false);
            _camera.SetCamera(_model.CurrentCamera.Camera.ViewDirection, _model.CurrentCamera.Camera.UpDirection);
            SetDisplayMode(_model.CurrentDisplayMode);
        }
    }

    /// <summary>
    /// Replaces the preview (model-space) and UI (screen-space) layers wholesale from the display
    /// list, then draws. A later dirty Paint clears both layers again.
    /// </summary>
    private void Model_PreviewUpdated(object sender, DisplayList e)
    {
        if (_renderWindow is null)
            return;

        _renderWindow.Scene.Preview_Clear();
        foreach (var entity in e.Model)
            _renderWindow.Scene.Preview_Add(entity);

        _renderWindow.Scene.Ui_Clear();
        foreach (var entity in e.Screen)
            _renderWindow.Scene.Ui_Add(entity);

        _renderWindow.Draw();
    }

    /// <summary>
    /// Ignores anything that is not exactly three bytes, read as red, green and blue. The colour is
    /// set on the active view, normally main, and then on the minimap, and main is made active
    /// again. The triad is rebuilt because its arrow colours depend on the dark-theme setting.
    /// </summary>
    private protected virtual void Model_ThemeChanged(object sender, byte[] e)
    {
        if (e is null || e.Length != 3)
            return;

        _renderWindow?.SetBackgroundColor(new ColorRGBA(e[0], e[1], e[2]));
        _renderWindow?.View.View_Set_Active("View_Minimap");
        _renderWindow?.SetBackgroundColor(new ColorRGBA(e[0], e[1], e[2]));
        _renderWindow?.View.View_Set_Active("View_Main");

        if (_showTriad)
            CreateTriad();

        _renderWindow?.Draw();
    }

    /// <summary>
    /// Replaces the highlighted selection with the model's current display IDs and draws straight
    /// away, without waiting for a dirty paint.
    /// </summary>
    private void Model_UpdateSelection(object sender, EventArgs e)
    {
        if (_renderWindow is null || _model is null)
            return;

        _renderWindow.Scene.Selected_Clear();
        _renderWindow.Scene.Selected_Add(_model.GetSelectedDisplayIDs());
        _renderWindow.Draw();
    }

    /// <summary>
    /// Nothing is done before the render window exists. A DisplayState that arrives then is not
    /// stored for later.
    /// </summary>
    private void Model_ViewChanged(object sender, DisplayState e)
    {
        if (_renderWindow is null)
            return;

        ProcessViewChanges(e);
    }

    #region Attaching Events Handlers

    /// <summary>
    /// Subscribe display events when a new display target is assigned
    /// </summary>
    private protected void SubscribeDisplayTargetEvents()
    {
        // TabStop lets the WinForms target take keyboard focus by tabbing, as well as through the
        // Focus calls elsewhere in this class.
        if (_displayTarget is not null) // check this here as _displayTarget could be set to null when the component is not set to Enabled
        {
            _displayTarget.Resize += displayTarget_Resize;
            _displayTarget.Paint += displayTarget_Paint;
            _displayTarget.MouseWheel += displayTarget_MouseWheel;
            _displayTarget.MouseDown += displayTarget_MouseDown;
            _displayTarget.MouseMove += displayTarget_MouseMove;
            _displayTarget.MouseUp += displayTarget_MouseUp;
            _displayTarget.KeyDown += displayTarget_KeyDown;
            _displayTarget.KeyUp += displayTarget_KeyUp;
            _displayTarget.MouseClick += displayTarget_MouseClick;
            _displayTarget.MouseDoubleClick += displayTarget_MouseDoubleClick;
            _displayTarget.TabStop = true;
            _displayTarget.MouseEnter += displayTarget_MouseEnter;
        }
    }

    /// <summary>
    /// Besides taking focus, this rereads the modifier keys from WPF's keyboard state. Shift, Ctrl
    /// or Alt pressed or released while the target lacked focus never reached the KeyDown and KeyUp
    /// handlers, and this corrects those flags.
    /// </summary>
    private void displayTarget_MouseEnter(object sender, EventArgs e)
    {
        // This event means they have interacted with the content inside
        // the QuickAccessToolBar is the first thing a user may interact with
        // giving foucus to the display holds focus away from WPF components
        bool? active = Window.GetWindow(this)?.IsActive;
        if (active.HasValue && active.Value)
            _displayTarget?.Focus();

        UpdateModifierKeyStates();
    }

    /// <summary>
    /// Keeps the camera mouse logic's window size matched to the target, so its drag and zoom maths
    /// use the current pixel size.
    /// </summary>
    private void displayTarget_Resize(object sender, EventArgs e)
    {
        if (_cameraMouseLogic is not null && _displayTarget is not null)
            _cameraMouseLogic.WindowSize = _displayTarget.Size;
    }

    /// <summary>
    /// Picks the event and decides how to interact with the OpenGL model
    /// </summary>
    ///<see cref="GLDisplay"> Calls on displayTarget_Paint first</see>
    private void displayTarget_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
        // Main render path. If the render window, model or camera is missing, the display is
        // initialised instead. Otherwise the render window is resized every paint, and scene
        // content is rebuilt only while InvalidateDisplay is true. Any exception goes to
        // HandleException.
        try
        {
            if (_renderWindow is not null && _model is not null && _camera is not null)
            {
                if (_displayTarget is not null)
                    _renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);

                // On a dirty paint the overlay, preview and UI layers are cleared first, so
                // transient previews do not outlive a model change.
                if (InvalidateDisplay)
                {
                    _renderWindow.View.Overlay_Clear();
                    _renderWindow.Scene.Preview_Clear();
                    _renderWindow.Scene.Ui_Clear();

                    // for partial adds/removes
                    if (_model.EntityTracking.HasChanges)
                    {
                        // Partial updates take precedence over a full rebuild. Removals are
                        // applied before the main, working and auxiliary adds, with main entities
                        // grouped by type.
                        if (_model.EntityTracking.HasPartialUpdates)
                        {
                            _renderWindow.Scene.Model_Delete(_model.EntityTracking.GetPartialRemoves());
                            AddMainEntitiesByType(_renderWindow.Scene, _model.EntityTracking.GetPartialMainAdds());
                            _renderWindow.Scene.Model_Working_Add(_model.EntityTracking.GetPartialWorkingAdds());
                            _renderWindow.Scene.Model_Aux_Add(_model.EntityTracking.GetPartialAuxAdds());
                        }
                        else if (_model.EntityTracking.HasAllEntities())
                        {
                            // Full rebuild: the model layer is emptied and reloaded from all
                            // tracked entities.
                            _renderWindow.Scene.Model_Clear();
                            AddMainEntitiesByType(_renderWindow.Scene, _model.EntityTracking.GetAllMainEntities());
                            _renderWindow.Scene.Model_Working_Add(_model.EntityTracking.GetAllWorkingEntities());
                            _renderWindow.Scene.Model_Aux_Add(_model.EntityTracking.GetAllAuxEntities());
                        }

                        // Camera bounds follow the model's extents after any entity change, so
                        // later zoom-all actions frame the new content.
                        _camera.DrawingBounds = _model.DrawingExtents;
                    }

                    // The selection is reapplied after entity changes, so it matches the model's
                    // current IDs even when the scene has been rebuilt.
                    _renderWindow.Scene.Selected_Clear();
                    _renderWindow.Scene.Selected_Add(_model.GetSelectedDisplayIDs());

                    // The order matters. Drawing happens first, tracking is marked complete, then
                    // IsDirty is cleared. Clearing IsDirty flows back through the binding, setting
                    // InvalidateDisplay false and calling Redraw once more, and that second paint
                    // only resizes.
                    _renderWindow.Draw();
                    _model.EntityTracking.DrawComplete();
                    _model.IsDirty = false;

                    // Perform initial zoom after the first draw so _renderWindow has video settings to pull from.  This is the last called method in this method before hooking to the backing model
                    if (_model.PendingZoomAllAfterRedraw)
                    {
                        _camera.DrawingBounds = _model.DrawingExtents;
                        _camera.ZoomAllAnimate();
                        _model.PendingZoomAllAfterRedraw = false;
                    }
                }
            }
            else
            {
                // First paint, or first paint after an error reset: build the display now.
                InitializeOpenGl();
            }
        }
        catch (Exception exception)
        {
            HandleException(exception);
        }
    }

    /// <summary>
    /// Empties the model and selection layers and draws at once. The preview and UI layers are left
    /// as they are.
    /// </summary>
    private void Model_DrawingReset(object sender, EventArgs e)
    {
        if (_renderWindow is not null && _model is not null)
        {
            _renderWindow.Scene.Model_Clear();
            _renderWindow.Scene.Selected_Clear();
            _renderWindow.Draw();
        }
    }

    /// <summary>
    /// Both Menu and Alt set the Alt flag. The flags are updated before the model is told, so
    /// pressing Shift itself reports Shift as down. The model is notified first, then camera logic,
    /// then picking logic.
    /// </summary>
    private void displayTarget_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
            ShiftKeyPressed = true;
        else if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
            ControlKeyPressed = true;
        else if (e.KeyCode == System.Windows.Forms.Keys.Menu)
            AltKeyPressed = true;
        else if (e.KeyCode == System.Windows.Forms.Keys.Alt)
            AltKeyPressed = true;

        _model?.OnKeyDown(e, ShiftKeyPressed, ControlKeyPressed, AltKeyPressed);
        _cameraMouseLogic?.KeyDown(sender, e);
        _pickingMouseLogic?.KeyDown(sender, e);
    }


    /// <summary>
    /// The model gets the key's name as a string rather than the event args. Only the camera logic,
    /// not the picking logic, receives key-up.
    /// </summary>
    private void displayTarget_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode == System.Windows.Forms.Keys.ShiftKey)
            ShiftKeyPressed = false;
        else if (e.KeyCode == System.Windows.Forms.Keys.ControlKey)
            ControlKeyPressed = false;
        else if (e.KeyCode == System.Windows.Forms.Keys.Menu)
            AltKeyPressed = false;
        else if (e.KeyCode == System.Windows.Forms.Keys.Alt)
            AltKeyPressed = false;

        _model?.OnKeyUp(e.KeyCode.ToString(), ShiftKeyPressed, ControlKeyPressed, AltKeyPressed);
        _cameraMouseLogic?.KeyUp(sender, e);
    }

    /// <summary>
    /// The wheel changes the camera, so the camera is published to the model afterwards. Picking
    /// logic sees the event before camera logic.
    /// </summary>
    private void displayTarget_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null)
            return;

        _pickingMouseLogic?.MouseWheel(sender, e);
        _cameraMouseLogic?.MouseWheel(sender, e);
        SetModelCamera();
    }

    /// <summary>
    /// Camera logic handles the press before picking logic.
    /// </summary>
    private void displayTarget_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null)
            return;

        _cameraMouseLogic?.MouseDown(sender, e);
        _pickingMouseLogic?.MouseDown(sender, e);
    }

    /// <summary>
    /// A drag may have orbited or panned, so the camera is published to the model once the button
    /// is released.
    /// </summary>
    private void displayTarget_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null)
            return;

        _cameraMouseLogic?.MouseUp(sender, e);
        _pickingMouseLogic?.MouseUp(sender, e);
        SetModelCamera();
    }

    private void displayTarget_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null)
            return;

        _cameraMouseLogic?.MouseMove(sender, e);
        _pickingMouseLogic?.MouseMove(sender, e);
    }

    /// <summary>
    /// Picking needs a model, so clicks are dropped until one is set.
    /// </summary>
    private void displayTarget_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null || _model is null)
            return;

        _pickingMouseLogic?.MouseClick(sender, e);
    }

    /// <summary>
    /// Double-clicks need a live camera, which the camera logic acts on before picking sees the
    /// event.
    /// </summary>
    private void displayTarget_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (_renderWindow is null || _camera is null)
            return;

        _cameraMouseLogic?.MouseDoubleClick(sender, e);
        _pickingMouseLogic?.MouseDoubleClick(sender, e);
    }

    /// <summary>
    /// Render window errors are marshalled through ThreadHelper before HandleException runs,
    /// because that method disposes and rebuilds the render window.
    /// </summary>
    private void ErrorHandler_OnError(Exception ex) { ThreadHelper.InvokeIfNecessary(() => HandleException(ex)); }

    #endregion

    #region Setting Up Views

    /// <summary>
    /// Use to adjust the size of the winforms host to trigger a resize event on the WinformsHost
    /// </summary>
    internal void winformsHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Everytime the WindowsFormsHost size changes this triggers
        Dispatcher.InvokeAsync(() =>
        {
            // Queued at Render priority, so the new host size has been applied before this runs.
            // Invalidate followed by Update makes the target paint at once, and an explicit Draw
            // follows.
            if (_renderWindow is not null && _displayTarget is not null)
            {
                _renderWindow.Resize(_displayTarget.ClientSize.Width, _displayTarget.ClientSize.Height);
                UpdateTriadViewSize(); 
                _displayTarget.Invalidate();    // This instructs the WinformsHost to trigger the Paint event
                _displayTarget.Update();
                _renderWindow.Draw();
            }

            if (_commandLinePopup is not null && _commandLinePopup.IsOpen)
            {
                // Force WPF's Popup to reevaluate its position relative to the screen when the WinformHost size changes
                _commandLinePopup.HorizontalOffset += .1;
                // The offset changes and is restored, a net change of zero, which is enough to
                // make the Popup recompute its position.
                _commandLinePopup.HorizontalOffset -= .1;
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Returns the minimap viewport's origin as a fraction of the window, with y counted from the
    /// bottom. For example, scale 0.25 at TopRight gives (0.75, 0.75), so the map fills the
    /// top-right quarter-width square. Unknown positions fall back to TopRight.
    /// </summary>
    private Vector2 GetMiniMapPosition(MiniMapSettings miniMap)
    {
        if (_renderWindow is null)
            return new Vector2(0, 0);

        switch (miniMap.Position)
        {
            case MiniMapSettings.MiniMapPosition.TopLeft:
                return new Vector2(0, 1f - miniMap.MiniMapScale);
            case MiniMapSettings.MiniMapPosition.TopRight:
                return new Vector2(1f - miniMap.MiniMapScale, 1f - miniMap.MiniMapScale);
            case MiniMapSettings.MiniMapPosition.BottomLeft:
                return new Vector2(0, 0);
            case MiniMapSettings.MiniMapPosition.BottomRight:
                return new Vector2(1f - miniMap.MiniMapScale, 0);
            default:
                return new Vector2(1f - miniMap.MiniMapScale, 1f - miniMap.MiniMapScale);
        }
    }

    /// <summary>
    /// Three points tracing the minimap's two inner edges in relative window coordinates, drawn as
    /// an overlay polyline. For example, TopLeft at scale 0.25 gives (0,0.75), (0.25,0.75),
    /// (0.25,1). The default case covers TopRight and any other value.
    /// </summary>
    private Vector3[] GetMiniMapBorderPts(MiniMapSettings miniMap)
    {
        if (_renderWindow is null)
            return new[] { new Vector3(0, 0, 0) };

        switch (miniMap.Position)
        {
            case MiniMapSettings.MiniMapPosition.TopLeft:
                return new Vector3[] { new(0, 1 - miniMap.MiniMapScale, 0), new(miniMap.MiniMapScale, 1 - miniMap.MiniMapScale, 0), new(miniMap.MiniMapScale, 1, 0) };
            case MiniMapSettings.MiniMapPosition.BottomLeft:
                return new Vector3[] { new(0, miniMap.MiniMapScale, 0), new(miniMap.MiniMapScale, miniMap.MiniMapScale, 0), new(miniMap.MiniMapScale, 0, 0) };
            case MiniMapSettings.MiniMapPosition.BottomRight:
                return new Vector3[] { new(1 - miniMap.MiniMapScale, 0, 0), new(1 - miniMap.MiniMapScale, miniMap.MiniMapScale, 0), new(1, miniMap.MiniMapScale, 0) };
            default:
                return new Vector3[] { new Vector3(1 - miniMap.MiniMapScale, 1, 0), new Vector3(1 - miniMap.MiniMapScale, 1 - miniMap.MiniMapScale, 0), new Vector3(1, 1 - miniMap.MiniMapScale, 0) };
        }
    }

    /// <summary>
    /// Helper function to set the current camera position that isnt dependent on ordering of operations
    /// </summary>
    private void SetModelCamera()
    {
        // Writes this view's camera into the model's CurrentCamera. Every caller runs it after the
        // camera may have moved.
        if (_model is not null && _camera is not null)
            _model.CurrentCamera = _camera;
    }

    /// <summary>
    /// Handles the setup of the three display views needed.
    /// </summary>
    private void SetUpViews(MiniMapSettings miniMap)
    {
        if (_renderWindow is null)
            return;

        // All views are cleared and recreated, so per-view settings, clipping and dollhouse state
        // from before are lost. Callers such as Model_MiniMapChanged apply those again afterwards.
        _renderWindow.View.View_Clear();

        // View_Main & SceneMain
        _renderWindow.Scene.Scene_Add("Scene_Main");
        _renderWindow.View.View_Add("View_Main", "Scene_Main");
        _renderWindow.View.View_Set_Active("View_Main");

        // The main view covers the whole window in relative coordinates.
        ViewSettings main = new ViewSettings();
        main.View_Origin_Relative = new Vector2(0.0, 0.0);
        main.View_Size_Relative = new Vector2(1.0, 1.0);
        _renderWindow.SetGridOriginDisplay(true);     // red x and blue y axis
        _renderWindow.SetGridDisplay(false);          // display 10 ft x 10 ft grid

        // Background Setup
        if (_model is not null)
        {
            // The model's first three BackgroundColor components are cast to int as red, green and
            // blue. The colour is cached for BackgroundColor display mode and reused by the
            // minimap.
            _backgroundColor = new ColorRGBA((int)_model.BackgroundColor[0], (int)_model.BackgroundColor[1], (int)_model.BackgroundColor[2]);
            _renderWindow.SetBackgroundColor(_backgroundColor);
            main.Background_Color = _backgroundColor;

            // Subscribe to model events
            _model.DisplayDebugOpEvent -= Model_DisplayDebugOp;
            // Remove then add keeps a single debug handler, matching the same subscription in
            // SubscribeModelEvents.
            _model.DisplayDebugOpEvent += Model_DisplayDebugOp;
        }

        // Grid Setup
        main.Grid_Display = false;
        // Highlight and selection colours are fixed here and do not follow the theme.
        main.HighLight_Color = new ColorRGBA(255, 193, 7);
        main.Selection_Color = new ColorRGBA(214, 51, 132);
        _renderWindow.SetGridColor(new ColorRGBA(45, 45, 45));
        _renderWindow.View.Defocus_Color = _defocusDefault;
        _renderWindow.View.Set_ViewSettings(main); // must be set after EdgeDisplayMode set
        _renderWindow.Overlay.Clear();

        // View_Mini & SceneMain
        if (miniMap.ShowMiniMap)
        {
            // The minimap shares Scene_Main, so it shows the same entities. As elsewhere in this
            // class, the target view is made active before Set_ViewSettings and View_Main is made
            // active again afterwards.
            _renderWindow.View.View_Add("View_Minimap", "Scene_Main");
            ViewSettings minimap = new ViewSettings();
            minimap.View_Origin_Relative = GetMiniMapPosition(miniMap);
            minimap.View_Size_Relative = new Vector2(miniMap.MiniMapScale, miniMap.MiniMapScale);
            minimap.MapMode = true;
            minimap.Background_Color = main.Background_Color;
            _renderWindow.View.View_Set_Active("View_Minimap");
            _renderWindow.View.Set_ViewSettings(minimap);
            _renderWindow.View.View_Set_Active("View_Main");

            // The border uses the same scale as the viewport, so it lines up with the minimap's
            // inner edges for each position.
            Vector3[] miniMapBorderPts = GetMiniMapBorderPts(miniMap);
            WireAt attributes = new WireAt(new ColorRGBA(main.Background_Color.R + 0.05f, main.Background_Color.G + 0.05f, main.Background_Color.B + 0.05f, 1), LineStyle.Solid, 2);  // lighten minimap background by .05 (between 0.0-1.0 scale)
            SS_PolyLine e = new SS_PolyLine(1, miniMapBorderPts, attributes);
            _renderWindow.Overlay.Add(e);
        }

        // View_Triad & SceneMain
        if (_showTriad)
        {
            // The triad gets its own scene, so clearing the scene in CreateTriad does not touch
            // the main model. Its viewport is a square whose height is 0.2 of the window.
            _renderWindow.Scene.Scene_Add("Scene_Triad");
            _renderWindow.View.View_Add("View_Triad", "Scene_Triad");
            ViewSettings triad = new ViewSettings();
            triad.View_Origin_Relative = new Vector2(0.0, 0.0);
            triad.View_Size_Relative = GetSquareViewFrame(0.2);
            triad.Background_Display = false;
            _renderWindow.View.View_Set_Active("View_Triad");
            _renderWindow.View.Set_ViewSettings(triad);
            CreateTriad();
        }
    }

    /// <summary>
    /// Scales the width fraction by height over width, so the viewport is square in pixels. For
    /// example, on a 1000 x 500 client area with 0.2, the result is (0.1, 0.2): 100 px wide and 100
    /// px tall. With zero or no size, both fractions are returned unchanged.
    /// </summary>
    private Vector2 GetSquareViewFrame(double targetYFraction)
    {
        double displayWidth = _displayTarget?.ClientSize.Width ?? 0;
        double displayHeight = _displayTarget?.ClientSize.Height ?? 0;

        if (displayWidth <= 0 || displayHeight <= 0)
            return new Vector2(targetYFraction, targetYFraction);

        return new Vector2(targetYFraction * (displayHeight / displayWidth), targetYFraction);
    }

    /// <summary>
    /// Called on host resize to keep the triad square as the aspect ratio changes. The triad view
    /// has to be active for its settings to be read and written.
    /// </summary>
    private void UpdateTriadViewSize()
    {
        if (_renderWindow is null || !_showTriad)
            return;

        _renderWindow.View.View_Set_Active("View_Triad");
        var triad = _renderWindow.View.Get_ViewSettings();

        if (triad is null)
            return;

        triad.View_Size_Relative = GetSquareViewFrame(0.2);
        _renderWindow.View.Set_ViewSettings(triad);
        _renderWindow.View.View_Set_Active("View_Main");
    }

    #endregion

    #region DisplayState Updates

    /// <summary>
    /// Helper to determine 
    /// <list type="number">
    /// <item>What camera action we need to address</item>
    /// <item>Camera props to get value for if its a valid one</item>
    /// </list>
    /// </summary>
    private void ProcessViewChanges(DisplayState args)
    {
        // Three independent stages: an optional camera action, workplane focus values, and an
        // optional display mode. Each one applies only the fields the DisplayState carries.
        if (_renderWindow is null || _camera is null)
            return;

        #region Camera Actions

        if (args.CameraAction is not null)
        {
            switch (args.CameraAction)
            {
                case CameraAction.ZoomToAll:
                    _camera.ZoomAllAnimate();
                    _renderWindow.Draw();
                    break;
                case CameraAction.ChangePresetView:
                    if (args.PresetView is not null)
                    {
                        // Preset angles come from the state itself, and the camera moves there
                        // without an explicit Draw here.
                        var angles = args.GetViewAngles();
                        _camera.GoToViewAngles(angles.X, angles.Y);
                    }

                    break;
                case CameraAction.TogglePerspective:
                    _camera.SetPerspective(!_camera.InPerspective);
                    _renderWindow.Draw();
                    break;
                case CameraAction.DragZoom:
                    // Window start and end are fractions of the view. Their midpoint minus (0.5,
                    // 0.5) is the box centre's offset from the view centre, and it is panned by
                    // that offset in pixels, with X negated. For example, start (0.6,0.6) and end
                    // (0.8,0.8) give an offset of (0.2,0.2), a pan of (-0.2·Width, 0.2·Height),
                    // and a maxDelta of 0.2.
                    if (args.WindowStart is not null && args.WindowEnd is not null && _displayTarget is not null)
                    {
                        var windowStart = args.WindowStart.Value;
                        var windowEnd = args.WindowEnd.Value;

                        var windowSize = new Vector2((windowStart.X + windowEnd.X) / 2.0,
                            (windowStart.Y + windowEnd.Y) / 2.0) - new Vector2(.5, .5);
                        _camera.PanCamera((int)(-windowSize.X * _displayTarget.Width),
                            (int)(windowSize.Y * _displayTarget.Height));

                        // get greatest delta
                        double deltaX = Math.Abs(windowStart.X - windowEnd.X);
                        double deltaY = Math.Abs(windowStart.Y - windowEnd.Y);
                        double maxDelta = Math.Max(deltaX, deltaY);
                        Vector2 widthHeight = new Vector2(_displayTarget.Width, _displayTarget.Height);
                        // The zoom amount is -(1 - maxDelta) at the view centre. A box covering
                        // the whole view gives 0, and smaller boxes give values closer to -1; for
                        // the example above it is -0.8.
                        _camera.ZoomAt(-(1.0 - maxDelta), widthHeight*0.5,
                            _displayTarget.Size);
                        _renderWindow.View.Overlay_Clear();
                    }

                    break;
                case CameraAction.ZoomToBounds:
                    if (args.ViewBounds is null)
                        break;

                    // A missing box is ignored. Otherwise the camera animates to it without
                    // changing clipping.
                    _camera.ZoomBoundsAnimate(args.ViewBounds);
                    break;
                case CameraAction.ZoomToBoundsAndClip:
                    // Clipping is applied first, or removed when the bounds are null or invalid.
                    // The zoom follows only when bounds were given.
                    SetClipping(args.ClippingBounds);

                    if (args.ClippingBounds is not null)
                        _camera.ZoomBoundsAnimate(args.ClippingBounds);

                    break;
                case CameraAction.ZoomToBoundsAndClipToPlane:
                    // Only plane clipping is applied here and the camera is not moved. The
                    // workplane stage below still sets the focus plane from the same fields.
                    SetClipping(args.WorkplaneNormal, args.WorkplanePoint);
                    break;
                case CameraAction.ClipToBounds:
                    SetClipping(args.ClippingBounds);
                    break;
                case CameraAction.ResetToTopOrtho:
                    _camera.TopOrthoView();
                    break;
                case CameraAction.SwitchRCP:
                    _camera.ToggleRCP();
                    _renderWindow.Draw();
                    break;
                case CameraAction.ToggleEdges:
                    if (args.ShowEdges is null)
                        break;

                    // True maps to plain edges and false to no edges. Without a value the action
                    // is skipped.
                    _renderWindow.SetEdgeDisplayMode(args.ShowEdges == true ? EdgeDisplayMode.Edges : EdgeDisplayMode.None);
                    _renderWindow.Draw();
                    break;
                case CameraAction.ApplyState:
                    #region Apply State Processing

                    // Restores a saved state in a fixed order: perspective, clipping, position,
                    // direction and up, RCP, orbit, then view bounds.
                    if (args.IsPerspective is not null)
                        _camera.SetPerspective(args.IsPerspective.Value);

                    // Missing or invalid bounds clear clipping both on the display and in the
                    // camera's own record.
                    if (args.ClippingBounds is not null && args.ClippingBounds.IsValid)
                    {
                        SetClipping(args.ClippingBounds);
                        _camera.ClippingBounds = args.ClippingBounds;
                    }
                    else
                    {
                        SetClipping(null);
                        _camera.ClippingBounds = null;
                    }

                    if (args.CameraPosition.HasValue)
                        _camera.CameraLocation = Converters.XYZToDisplay(args.CameraPosition.Value);

                    // Direction and up are applied together, only when both are present.
                    if (args.CameraDirection.HasValue && args.CameraUp.HasValue)
                        _camera.SetCamera(Converters.XYZToDisplay(args.CameraDirection.Value),
                            Converters.XYZToDisplay(args.CameraUp.Value));

                    // RCP is entered only for an explicit true. For false or null, a camera that
                    // is currently in RCP leaves it and is reset to view angles (0, 0).
                    if (args.IsRCP == true)
                        _camera.EnableRCP();
                    else if (_camera.InRCP)
                    {
                        _camera.DisableRCP();
                        _camera.GoToViewAngles(0, 0);
                    }

                    // Plan locks orbiting. Orbit is re-enabled only when both plan and RCP are
                    // explicitly false; any null leaves it unchanged.
                    if (args.IsPlan == true)
                        _camera.AllowOrbit = false;
                    else if (args.IsPlan == false && args.IsRCP == false)
                        _camera.AllowOrbit = true;

                    if (args.ViewBounds is not null)
                    {
                        _camera.ApplyViewBounds(args.ViewBounds);
                    }

                    break;
                    #endregion
                case CameraAction.BehaviorChange:
                    // Both workplane values must be present in this branch. The workplane stage
                    // after the switch also applies each one on its own.
                    if (args.WorkplaneNormal.HasValue)
                        if (args.WorkplanePoint.HasValue)
                        {
                            _camera.FocusPlaneNormal = Converters.XYZToDisplay(args.WorkplaneNormal.Value);
                            _camera.FocusPoint = Converters.XYZToDisplay(args.WorkplanePoint.Value);
                        }

                    break;
            }

            // Published after any camera action, including cases that changed nothing.
            SetModelCamera();
        }

        #endregion
        
        #region Workplane Additions

        // Runs for every DisplayState, with or without a camera action, so the focus plane and
        // point always follow the latest values supplied.
        if (args.WorkplaneNormal.HasValue)
            _camera.FocusPlaneNormal = Converters.XYZToDisplay(args.WorkplaneNormal.Value);

        if (args.WorkplanePoint.HasValue)
            _camera.FocusPoint = Converters.XYZToDisplay(args.WorkplanePoint.Value);

        #endregion

        #region Display Drawing Mode

        // The edge, phantom and dollhouse flags are passed only with a mode, and each stays
        // optional within SetDisplayMode.
        if (args.Mode.HasValue)
            SetDisplayMode(args.Mode.Value, args.ShowEdges, args.ShowPhantomEdges, args.Dollhouse);

        #endregion
    }

    /// <summary>
    /// Change the current face and edge, display/visual mode
    /// </summary>
    private protected virtual void SetDisplayMode(DomainData.Display.DisplayMode mode, bool? showEdges = null, bool? showPhantom = null, bool? dollhouse = null)
    {
        // Each mode sets face fill, edges, ambient light, defocus blur and colour, and dollhouse.
        // Dollhouse is set on the minimap and then on main, because it is set per active view, and
        // main is left active. An explicit dollhouse argument overrides the mode's choice
        // afterwards.
        if (_renderWindow is not null)
        {
            switch (mode)
            {
                // Unlike the other modes, this one uses a 1 x 1 blur and the cached background
                // colour for defocus, and it leaves dollhouse and lighting unchanged.
                case DomainData.Display.DisplayMode.BackgroundColor:
                    _renderWindow.SetFaceDisplayMode(FaceDisplayMode.NoFill);
                    _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.Edges);
                    _renderWindow.View.Defocus_Blur_Size = new Vector2(1, 1);
                    _renderWindow.View.Defocus_Color = _backgroundColor;
                    break;
                case DomainData.Display.DisplayMode.Wireframe:
                    _renderWindow.View.View_Set_Active("View_Minimap");
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.View.View_Set_Active("View_Main");
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.Lighting.Ambient_On(false);
                    _renderWindow.SetFaceDisplayMode(FaceDisplayMode.NoFill);
                    _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.EdgesColour2);
                    _renderWindow.View.Defocus_Blur_Size = new Vector2(3, 3);
                    _renderWindow.View.Defocus_Color = _defocusDefault;

                    // Phantom true selects Edges2And2. False or no value keeps EdgesColour2.
                    if (showPhantom is not null)
                        _renderWindow.SetEdgeDisplayMode(showPhantom.Value ? EdgeDisplayMode.Edges2And2 : EdgeDisplayMode.EdgesColour2);
                    else
                        _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.EdgesColour2);
                    break;
                case DomainData.Display.DisplayMode.Outlined:
                    _renderWindow.View.View_Set_Active("View_Minimap");
                    _renderWindow.SetDollHouse(false);
                    _renderWindow.View.View_Set_Active("View_Main");
                    _renderWindow.SetDollHouse(false);
                    _renderWindow.Lighting.Ambient_On(true);
                    _renderWindow.SetFaceDisplayMode(FaceDisplayMode.Transparency);
                    _renderWindow.View.Defocus_Blur_Size = new Vector2(3, 3);
                    _renderWindow.View.Defocus_Color = _defocusDefault;
                    
                    // Without a value, Outlined shows edges. False hides them.
                    if (showEdges is null)
                        _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.Edges); // default value
                    else
                        _renderWindow.SetEdgeDisplayMode((bool)showEdges ? EdgeDisplayMode.Edges : EdgeDisplayMode.None);
                    break;
                case DomainData.Display.DisplayMode.Shaded:
                    _renderWindow.View.View_Set_Active("View_Minimap");
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.View.View_Set_Active("View_Main");
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.Lighting.Ambient_On(true);
                    _renderWindow.View.Defocus_Blur_Size = new Vector2(3, 3);
                    _renderWindow.View.Defocus_Color = _defocusDefault;
                    _renderWindow.SetFaceDisplayMode(FaceDisplayMode.HighlightFaces);
                    _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.EdgesColour2);
                    // The last SetEdgeDisplayMode call decides the edges: plain edges unless
                    // showEdges is false.
                    if (showEdges is null)
                        _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.Edges); // default value
                    else
                        _renderWindow.SetEdgeDisplayMode((bool)showEdges ? EdgeDisplayMode.Edges : EdgeDisplayMode.None);
                    break;
                case DomainData.Display.DisplayMode.Photometric:
                    _renderWindow.View.View_Set_Active("View_Minimap");
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.View.View_Set_Active("View_Main");
                    _renderWindow.Lighting.Ambient_On(false);
                    _renderWindow.SetDollHouse(true);
                    _renderWindow.View.Defocus_Blur_Size = new Vector2(3, 3);
                    _renderWindow.View.Defocus_Color = _defocusDefault;
                    _renderWindow.SetFaceDisplayMode(FaceDisplayMode.HighlightFaces);
                    _renderWindow.SetEdgeDisplayMode(EdgeDisplayMode.None);
                    break;
            }

            // An explicit dollhouse value wins over whatever the mode set, on both views.
            if (dollhouse.HasValue)
            {
                _renderWindow.View.View_Set_Active("View_Minimap");
                _renderWindow.SetDollHouse(dollhouse.Value);
                _renderWindow.View.View_Set_Active("View_Main");
                _renderWindow.SetDollHouse(dollhouse.Value);
            }
        }
    }

    /// <summary>
    /// Apply the clipping bounds to the current view(s)
    /// </summary>
    private void SetClipping(DomainData.DrawingEntity.BoundingBox bounds, bool draw = true)
    {
        // Null or invalid bounds turn clipping off on both views. An OrientedBoundingBox is
        // clipped along its own axes. Any other box gets six axis-aligned planes, indices 0 to 5,
        // on each view.
        if (bounds is null || (bounds is not null && !bounds.IsValid))
        {
            _renderWindow?.View.View_Set_Active("View_Minimap");
            _renderWindow?.View.ClippingDatum_Using_Set(false);
            _renderWindow?.View.View_Set_Active("View_Main");
            _renderWindow?.View.ClippingDatum_Using_Set(false);
        }
        else if (bounds is OrientedBoundingBox obb)
        {
            SetClippingObb(obb);
        }
        else
        {
            string[] views = { "View_Minimap", "View_Main" };
            foreach (string viewName in views)
            {
                _renderWindow?.View.View_Set_Active(viewName);
                // Each axis uses two opposite planes, +axis with -min and -axis with +max, each
                // offset by EPSILON. For example, X from 2 to 8 gives normal (1,0,0) at -1.999 and
                // normal (-1,0,0) at 8.001.
                _renderWindow?.View.ClippingDatum_On_Set(0, new Datum(new Vector3(1, 0, 0), -bounds.Min.X + EPSILON));   // left
                _renderWindow?.View.ClippingDatum_On_Set(1, new Datum(new Vector3(-1, 0, 0), bounds.Max.X + EPSILON));   // right
                _renderWindow?.View.ClippingDatum_On_Set(2, new Datum(new Vector3(0, 1, 0), -bounds.Min.Y + EPSILON));   // bottom
                _renderWindow?.View.ClippingDatum_On_Set(3, new Datum(new Vector3(0, -1, 0), bounds.Max.Y + EPSILON));   // top
                _renderWindow?.View.ClippingDatum_On_Set(4, new Datum(new Vector3(0, 0, 1), -bounds.Min.Z + EPSILON));   // front
                _renderWindow?.View.ClippingDatum_On_Set(5, new Datum(new Vector3(0, 0, -1), bounds.Max.Z + EPSILON));   // back
                _renderWindow?.View.ClippingDatum_Using_Set(true);
            }
        }

        // MiniMapChanged passes false, so the clipping is reapplied without an extra draw.
        if (draw)
            _renderWindow?.Draw();
    }

    /// <summary>
    /// Clips to an oriented bounding box by setting 6 clipping planes using the OBB's local axes.
    /// Each pair of opposite faces of the OBB produces one clipping plane along the corresponding local axis.
    /// </summary>
    private void SetClippingObb(OrientedBoundingBox obb)
    {
        // Projects all corners onto each local axis with a dot product. The minimum and maximum
        // give the box's extent along that axis, and planes 2i and 2i+1 then use the same
        // +axis/-min and -axis/+max pattern as the axis-aligned case. For example, an axis of
        // (1,0,0) with corners spanning x from 2 to 8 gives the same planes as an axis-aligned
        // box.
        var corners = obb.GetBoxCorners();
        var axes = new[] { obb.AxisU, obb.AxisV, obb.AxisW };

        string[] views = { "View_Minimap", "View_Main" };
        foreach (string viewName in views)
        {
            _renderWindow?.View.View_Set_Active(viewName);

            for (int i = 0; i < 3; i++)
            {
                var axis = axes[i];
                // Each axis's extent is computed for both views, as the loop over axes sits inside
                // the loop over views.
                double min = corners.Min(c => XYZ.DotProduct(c, axis));
                double max = corners.Max(c => XYZ.DotProduct(c, axis));

                // Lower clipping plane: normal = +axis, distance = -min
                var lower = new Vector3((float)axis.X, (float)axis.Y, (float)axis.Z);
                // Upper clipping plane: normal = -axis, distance = +max
                var upper = new Vector3((float)(-axis.X), (float)(-axis.Y), (float)(-axis.Z));

                _renderWindow?.View.ClippingDatum_On_Set(i * 2, new Datum(lower, (float)(-min + EPSILON)));
                _renderWindow?.View.ClippingDatum_On_Set(i * 2 + 1, new Datum(upper, (float)(max + EPSILON)));
            }

            _renderWindow?.View.ClippingDatum_Using_Set(true);
        }
    }

    /// <summary>
    /// Clip to a specific plane
    /// </summary>
    private void SetClipping(System.Nullable<XYZ> normal, System.Nullable<XYZ> point, Boolean draw = true)
    {
        // Missing normal or point turns clipping off on both views. Otherwise a single plane,
        // index 0, is set on each view.
        if (normal == null || point == null)
        {
            _renderWindow?.View.View_Set_Active("View_Minimap");
            _renderWindow?.View.ClippingDatum_Using_Set(false);

            _renderWindow?.View.View_Set_Active("View_Main");
            _renderWindow?.View.ClippingDatum_Using_Set(false);
        }
        else
        {
            // The plane offset is the negated signed distance of the workplane point from the
            // parallel plane through the origin, using the same normal.
            double d = -ThreeD.SignedDistanceFromPointToPlane(point.Value, new XYZ(), normal.Value);

            // Set the ActiveView - clipping planes are per view
            _renderWindow?.View.View_Set_Active("View_Minimap");
            _renderWindow?.View.ClippingDatum_On_Set(0, new Datum(new Vector3(normal.Value.X, normal.Value.Y, normal.Value.Z), d));
            _renderWindow?.View.ClippingDatum_Using_Set(true);

            _renderWindow?.View.View_Set_Active("View_Main");
            _renderWindow?.View.ClippingDatum_On_Set(0, new Datum(new Vector3(normal.Value.X, normal.Value.Y, normal.Value.Z), d));
            _renderWindow?.View.ClippingDatum_Using_Set(true);
        }

        if (draw)
            _renderWindow?.Draw();
    }

    #endregion

    #region Handle Command Line

    /// <summary>
    /// Places the popup at the target's left edge with its bottom aligned to the target's bottom.
    /// For example, a 600-high target and a 40-high popup give (0, 560).
    /// </summary>
    private CustomPopupPlacement[] CommandLinePopupPlacementCallback(Size popupSize, Size targetSize, System.Windows.Point offset)
    {
        System.Windows.Point point = new System.Windows.Point(0.0, targetSize.Height - popupSize.Height);
        return new CustomPopupPlacement[] { new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal) };
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Refresh invalidates the WinForms target and repaints it at once, which runs
    /// displayTarget_Paint.
    /// </summary>
    private void Redraw()
    {
        _displayTarget?.Refresh();
    }

    /// <summary>
    /// Starts true and becomes false only on a StartUpException. After that, InitializeOpenGl hides
    /// the host instead of building a display.
    /// </summary>
    private Boolean _canRestartDisplay = true;

    private void HandleException(Exception ex)
    {
        // The startup error needs to show one time and at startup
        bool notifyModel = _canRestartDisplay;
        if (ex is StartUpException) _canRestartDisplay = false;
        // These three kinds are returned early: the render window is kept and the model is not
        // notified.
        if (ex is WarningException || ex is BadDataException || ex is ShaderException)
            return;

        // dispose and null out the renderwindow which allows the error to be cleared from gpumemory and have the rendering attempt to start over.

        _renderWindow?.Dispose();
        _renderWindow = null;
        _camera = null;

        // Clearing and reinitialising here retries the display. After a StartUpException the same
        // call hides the host instead, and the model is notified only the first time.
        InitializeOpenGl();

        if (notifyModel)
        {
            _model?.HandleDisplayExpception(ex);
        }
    }

    /// <summary>
    /// Reads both left and right keys from WPF's keyboard state, independent of which control has
    /// focus.
    /// </summary>
    private void UpdateModifierKeyStates()
    {
        ShiftKeyPressed = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        ControlKeyPressed = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
        AltKeyPressed = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt);
    }

    /// <summary>
    /// To draw X, Y, and Z axis on the corner of the render window
    /// </summary>
    private void CreateTriad()
    {
        // Needs the model for the theme setting. Scene calls are made while View_Triad is active,
        // and View_Main is made active again at the end.
        if (_renderWindow is null || _model is null)
            return;

        _renderWindow.View.View_Set_Active("View_Triad");
        _renderWindow.Scene.Model_Clear();

        // IDs are shared across the three axes: X arrow 1, X label 2, Y 3 and 4, Z 5 and 6.
        uint entityId = 1;
        void AddAxis(string label, Vector3 direction, System.Drawing.Color darkColor, System.Drawing.Color lightColor)
        {
            // Each axis has a dark-theme and a light-theme colour, chosen from the model's app
            // settings.
            var color = Converters.ColorToDisplay(_model.AppSettings.ThemeIsDark ? darkColor : lightColor);
            var attributes = new ArrowAt(color, ArrowStyle.ForwardPointing, new Vector2(4, 16), false, false, 5);
            var arrow = new Arrow(entityId++, new Vector3(0, 0, 0), direction, attributes);
            _renderWindow.Scene.Model_Working_Add(arrow);

            var textAttributes = new ScreenTextAt(color, true, new Vector2(), "Arial", VerticalJustify.Center, HorizontalJustify.Center, 1);
            var text = new ScreenText(entityId++, label, direction, 10, textAttributes);
            _renderWindow.Scene.Model_Working_Add(text);
        }

        AddAxis("X", new Vector3(10, 0, 0), System.Drawing.Color.CornflowerBlue, System.Drawing.Color.Blue);
        AddAxis("Y", new Vector3(0, 10, 0), System.Drawing.Color.Tomato, System.Drawing.Color.Red);
        AddAxis("Z", new Vector3(0, 0, 10), System.Drawing.Color.Gold, System.Drawing.Color.Goldenrod);

        _renderWindow.View.View_Set_Active("View_Main");
    }

    /// <summary>
    /// Groups entities by concrete type and hands each non-empty typed list to the scene in one
    /// call, allocating lists only when needed. The switch takes the first matching case, so an
    /// entity whose type matches more than one case lands in the earlier list. Types not listed are
    /// added together through Model_Main_Add. An empty list adds nothing.
    /// </summary>
    private static void AddMainEntitiesByType(Scene scene, List<Entity> entities)
    {
        if (entities.Count == 0)
            return;

        List<QuadMesh>? quadMeshes = null;
        List<PolyLine>? polyLines = null;
        List<Face>? faces = null;
        List<Edge>? edges = null;
        List<Fill>? fills = null;
        List<Arc>? arcs = null;
        List<Text>? texts = null;
        List<ScreenText>? screenTexts = null;
        List<ScreenTextFill>? screenTextFills = null;
        List<GridText>? gridTexts = null;
        List<TextureFill>? textureFills = null;
        List<Entity>? unknown = null;

        foreach (Entity entity in entities)
        {
            switch (entity)
            {
                case QuadMesh qm:
                    (quadMeshes ??= new List<QuadMesh>()).Add(qm);
                    break;
                case PolyLine pl:
                    (polyLines ??= new List<PolyLine>()).Add(pl);
                    break;
                case Face f:
                    (faces ??= new List<Face>()).Add(f);
                    break;
                case Edge e:
                    (edges ??= new List<Edge>()).Add(e);
                    break;
                case Fill fi:
                    (fills ??= new List<Fill>()).Add(fi);
                    break;
                case Arc a:
                    (arcs ??= new List<Arc>()).Add(a);
                    break;
                case Text t:
                    (texts ??= new List<Text>()).Add(t);
                    break;
                case ScreenText st:
                    (screenTexts ??= new List<ScreenText>()).Add(st);
                    break;
                case ScreenTextFill stf:
                    (screenTextFills ??= new List<ScreenTextFill>()).Add(stf);
                    break;
                case GridText gt:
                    (gridTexts ??= new List<GridText>()).Add(gt);
                    break;
                case TextureFill tf:
                    (textureFills ??= new List<TextureFill>()).Add(tf);
                    break;
                default:
                    (unknown ??= new List<Entity>()).Add(entity);
                    break;
            }
        }

        if (quadMeshes is not null) scene.Model_Main_Add_List(quadMeshes);
        if (polyLines is not null) scene.Model_Main_Add_List(polyLines);
        if (faces is not null) scene.Model_Main_Add_List(faces);
        if (edges is not null) scene.Model_Main_Add_List(edges);
        if (fills is not null) scene.Model_Main_Add_List(fills);
        if (arcs is not null) scene.Model_Main_Add_List(arcs);
        if (texts is not null) scene.Model_Main_Add_List(texts);
        if (screenTexts is not null) scene.Model_Main_Add_List(screenTexts);
        if (screenTextFills is not null) scene.Model_Main_Add_List(screenTextFills);
        if (gridTexts is not null) scene.Model_Main_Add_List(gridTexts);
        if (textureFills is not null) scene.Model_Main_Add_List(textureFills);
        if (unknown is not null) scene.Model_Main_Add(unknown);
    }

    #endregion

}
