/*
 * Provides a button that holds a color and opens a popup editor for changing it. Clicking copies
 * SelectedColor into the private Alpha, Red, Green and Blue fields, and the popup binds to those
 * through INotifyPropertyChanged. Palette buttons, favorites and the grayscale lock edit only
 * those fields. Only the OK handler writes the edited channels back to SelectedColor, and only
 * that write raises the bubbling ColorChanged event, because it is guarded by the _isUserInitiated
 * flag. While the popup is open, Enter in the host window closes it, and the key handler is
 * removed again when the popup closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UITheme.Controls
{
    public partial class ColorButton : Button, INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true only around the SelectedColor write in ColorOK_Click. OnSelectedColorChanged
        /// therefore raises ColorChanged for editor commits and stays silent when bindings, styles
        /// or code set SelectedColor directly.
        /// </summary>
        private bool _isUserInitiated = false;
        /// <summary>
        /// Found on the first hook and kept afterwards, so the same window instance can be
        /// unsubscribed when the popup closes.
        /// </summary>
        private Window _hostWindow;
        /// <summary>
        /// The default is fully transparent (System.Drawing.Color, as are all colors here). The
        /// change callback is what raises ColorChanged.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorButton),
                new PropertyMetadata(Color.Transparent, OnSelectedColorChanged));

        public static readonly DependencyProperty IsMaterialProperty =
            DependencyProperty.Register("IsMaterial", typeof(bool), typeof(ColorButton),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShowAlphaChannelProperty =
            DependencyProperty.Register("ShowAlphaChannel", typeof(bool), typeof(ColorButton),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsEditableProperty =
            DependencyProperty.Register("IsEditable", typeof(bool), typeof(ColorButton), new PropertyMetadata(true));

        public Color SelectedColor
        {
            get => (Color)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public bool IsMaterial
        {
            get => (bool)GetValue(IsMaterialProperty);
            set => SetValue(IsMaterialProperty, value);
        }

        public bool ShowAlphaChannel
        {
            get => (bool)GetValue(ShowAlphaChannelProperty);
            set => SetValue(ShowAlphaChannelProperty, value);
        }

        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        //‚° } ColorChanged Event {
        public static readonly RoutedEvent ColorChangedEvent =
            EventManager.RegisterRoutedEvent("ColorChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorButton));

        public event RoutedPropertyChangedEventHandler<Color> ColorChanged
        {
            add => AddHandler(ColorChangedEvent, value);
            remove => RemoveHandler(ColorChangedEvent, value);
        }

        /// <summary>
        /// WPF calls this only when the stored value actually differs, so pressing OK with an
        /// unchanged color raises no event.
        /// </summary>
        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ColorButton colorButton)
            {
                if (!colorButton._isUserInitiated)
                {
                    return;
                }

                var oldColor = (Color)e.OldValue;
                var newColor = (Color)e.NewValue;
                var eventArgs = new RoutedPropertyChangedEventArgs<Color>(oldColor, newColor)
                {RoutedEvent = ColorChangedEvent};
                colorButton.RaiseEvent(eventArgs);
            }
        }

        //‚° } Internal Properties {
        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private byte _alpha = 255; //Initialize Alpha to 255 for Full Opacity

        /// <summary>
        /// Changing Alpha affects PreviewColor but not Hex, which carries only RGB.
        /// </summary>
        public byte Alpha
        {
            get => _alpha;
            set
            {
                if (_alpha != value)
                {
                    _alpha = value;
                    UpdatePreviewColor(); //This Will Notify PreviewColor, Red, Green, Blue, and Hex
                }
            }
        }

        private byte _red;

        public byte Red
        {
            get => _red;
            set
            {
                if (_red != value)
                {
                    _red = value;
                    // With the lock on, one channel write sets all three, so Red = 200 makes the
                    // color 200,200,200.
                    if (GrayscaleLock) //Enforce Grayscale Lock
                    {
                        _green = value; //Use Backing Fields Directly to Avoid Setter Recursion
                        _blue = value;
                    }

                    UpdatePreviewColor();
                }
            }
        }

        private byte _green;

        public byte Green
        {
            get => _green;
            set
            {
                if (_green != value)
                {
                    _green = value;
                    if (GrayscaleLock) //Enforce Grayscale Lock
                    {
                        _red = value; //Use Backing Fields Directly
                        _blue = value;
                    }

                    UpdatePreviewColor();
                }
            }
        }

        private byte _blue;

        public byte Blue
        {
            get => _blue;
            set
            {
                if (_blue != value)
                {
                    _blue = value;
                    if (GrayscaleLock) //Enforce Grayscale Lock
                    {
                        _red = value; //Use Backing Fields Directly
                        _green = value;
                    }

                    UpdatePreviewColor();
                }
            }
        }

        private bool _grayscaleLock;

        public bool GrayscaleLock
        {
            get => _grayscaleLock;
            set
            {
                if (_grayscaleLock != value)
                {
                    _grayscaleLock = value;
                    if (GrayscaleLock) //If Locking, Synchronize RGB Values
                    {
                        // This is an integer average with truncation: 255,0,0 gives 85, so locking
                        // turns pure red into 85,85,85. Turning the lock off leaves the channels
                        // as they are.
                        var commonValue = (byte)((Red + Green + Blue) / 3);
                        _red = _green = _blue = commonValue; //Set Backing Fields Directly to Avoid Recursion
                        UpdatePreviewColor();
                    }
                }
            }
        }

        /// <summary>
        /// Built on each read from the four channel fields.
        /// </summary>
        public Color PreviewColor => Color.FromArgb(Alpha, Red, Green, Blue);

        /// <summary>
        /// Six-digit uppercase RGB without alpha; for example, 255,128,0 gives "#FF8000".
        /// </summary>
        public string Hex => $"#{PreviewColor.R:X2}{PreviewColor.G:X2}{PreviewColor.B:X2}";

        /// <summary>
        /// Each access builds a new list of twelve entries, as does the basic palette below.
        /// </summary>
        public List<string> PredefinedGrayscaleColors => [
            "#000000", "#191919", "#303030", "#494949", "#606060", "#787878",
            "#8F8F8F", "#A3A3A3", "#AFAFAF", "#BEBEBE", "#D9D9D9", "#F0F0F0"
        ];

        public List<string> PredefinedBasicColors => [
            "#FF0000", "#00FF00", "#0000FF", "#FFFF00", "#00FFFF", "#FF00FF",
            "#FF8000", "#FF8080", "#8080FF", "#B266FF", "#1DE9B6", "#40C4FF"
        ];

        /// <summary>
        /// Favorites live in the application's resource dictionary under "FavoriteColors", so every
        /// ColorButton shares one list. When that resource is absent, the getter returns a fresh
        /// empty collection that is not stored.
        /// </summary>
        public ObservableCollection<string> FavoriteColors
        {
            get => (ObservableCollection<string>)Application.Current.Resources["FavoriteColors"]
                   ?? new ObservableCollection<string>();
            set => Application.Current.Resources["FavoriteColors"] = value;
        }

        /// <summary>
        /// Alpha itself is not announced here; code that writes _alpha raises it separately, as
        /// ColorButton_Click does.
        /// </summary>
        private void UpdatePreviewColor()
        {
            OnPropertyChanged(nameof(Red));
            OnPropertyChanged(nameof(Green));
            OnPropertyChanged(nameof(Blue));
            OnPropertyChanged(nameof(PreviewColor)); //Depends on Alpha, Red, Green, Blue
            OnPropertyChanged(nameof(Hex)); //Depends on PreviewColor components
        }
        #endregion

        //‚° } Constructor {
        #region Constructor

        public ColorButton() => InitializeComponent();

        #endregion

        //‚° } Popup Event Handling {
        #region Popup Events

        private RoundedPopup GetColorEditorPopup() => Resources["ColorEditorPopup"] as RoundedPopup;

        /// <summary>
        /// Removing before adding keeps a single subscription when the popup is opened several
        /// times.
        /// </summary>
        private void HookHostWindowKeyHandler()
        {
            if (_hostWindow == null)
            {
                _hostWindow = Window.GetWindow(this);
            }

            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= HostWindow_PreviewKeyDown;
                _hostWindow.PreviewKeyDown += HostWindow_PreviewKeyDown;
            }
        }

        private void UnhookHostWindowKeyHandler()
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= HostWindow_PreviewKeyDown;
            }
        }

        /// <summary>
        /// Enter closes the editor without committing, so SelectedColor stays unchanged; only OK
        /// writes the color.
        /// </summary>
        private void HostWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CloseColorEditorPopup(e);
            }
        }

        /// <summary>
        /// The key is marked handled only when a popup was actually open, so Enter keeps its normal
        /// effect in the window otherwise.
        /// </summary>
        private void CloseColorEditorPopup(KeyEventArgs keyEventArgs = null)
        {
            var popup = GetColorEditorPopup();
            if (popup?.IsOpen == true)
            {
                popup.IsOpen = false;
                if (keyEventArgs != null)
                {
                    keyEventArgs.Handled = true;
                }
            }
        }

        private void ColorEditorPopup_Closed(object sender, EventArgs e)
        {
            UnhookHostWindowKeyHandler();
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            var colorEditorPopup = GetColorEditorPopup();
            if (colorEditorPopup != null)
            {
                // The popup sits in the button's resources, outside its visual tree, so it is
                // pointed at the button here: its bindings read this button's editor properties.
                colorEditorPopup.DataContext = this;
                colorEditorPopup.PlacementTarget = this;
                // Backing fields load the current color without the grayscale sync in the setters.
                // Alpha is reloaded too, so the editor starts from the current transparency.
                _alpha = SelectedColor.A;
                OnPropertyChanged(nameof(Alpha));
                _red = SelectedColor.R;
                _green = SelectedColor.G;
                _blue = SelectedColor.B;
                UpdatePreviewColor();
                // Same remove-then-add pattern as the key hook, so Closed runs this handler once
                // per close.
                colorEditorPopup.Closed -= ColorEditorPopup_Closed;
                colorEditorPopup.Closed += ColorEditorPopup_Closed;
                // Hooked before opening. Closing by OK, Cancel, Enter or any other way sets IsOpen
                // to false, which reaches ColorEditorPopup_Closed and unhooks the handler.
                HookHostWindowKeyHandler();
                colorEditorPopup.IsOpen = true; //Opens Popup
            }
        }

        private void ColorOK_Click(object sender, RoutedEventArgs e)
        {
            //‚¶ Exit Early if Popup is Null {
            var colorEditorPopup = GetColorEditorPopup();
            if (colorEditorPopup == null)
            {
                return;
            }

            // The flag brackets this single write so only this path raises ColorChanged.
            _isUserInitiated = true;
            if (ShowAlphaChannel)
            {
                SelectedColor = Color.FromArgb(Alpha, Red, Green, Blue);
            }
            else
            {
                // When the alpha channel is not shown, the edited alpha is dropped: Alpha 128
                // still commits 255.
                var opaqueColor = Color.FromArgb(255, Red, Green, Blue); //Force Opaque
                SelectedColor = opaqueColor;
            }

            _isUserInitiated = false;
            colorEditorPopup.IsOpen = false; //Close Popup
        }

        private void ColorCancel_Click(object sender, RoutedEventArgs e)
        {
            var colorEditorPopup = GetColorEditorPopup();
            if (colorEditorPopup != null)
            {
                colorEditorPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Reads a hex color from the clicked button's Tag. It accepts RGB, RRGGBB or AARRGGBB,
        /// with or without a leading '#', and ignores anything else.
        /// </summary>
        private void PaletteButton_Click(object sender, RoutedEventArgs e)
        {
            //‚¶ } Grayscale and Basic Color Buttons {
            if (sender is Button button)
            {
                var tag = button.Tag as string;
                if (tag != null)
                {
                    //‚² Exit Early if Null {
                    if (string.IsNullOrWhiteSpace(tag))
                    {
                        return;
                    }

                    //‚² Strip '#' from Front of Hex Color Code {
                    var hex = tag.Trim();
                    if (hex.StartsWith("#"))
                    {
                        hex = hex.Substring(1);
                    }

                    // For example, "F80" becomes "FF8800".
                    if (hex.Length == 3)
                    {
                        //Expand Shorthand Hex Codes (#FFF)
                        hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
                    }

                    if (hex.Length is not 6 and not 8)
                    {
                        return; //Invalid Hex Format
                    }


                    // With eight digits the first pair is skipped: "80FF0000" yields 255,0,0, and
                    // Alpha keeps its current value.
                    var offset = hex.Length == 8 ? 2 : 0; //Offset 2 when Alpha Lock

                    if (!(byte.TryParse(hex.Substring(offset, 2), NumberStyles.HexNumber,
                              CultureInfo.InvariantCulture, out var r) &&
                          byte.TryParse(hex.Substring(offset + 2, 2), NumberStyles.HexNumber,
                              CultureInfo.InvariantCulture, out var g) &&
                          byte.TryParse(hex.Substring(offset + 4, 2), NumberStyles.HexNumber,
                              CultureInfo.InvariantCulture, out var b)))
                    {
                        return; //Invalid Hex Format
                    }

                    // Writing the backing fields bypasses the grayscale lock, so a palette color
                    // keeps separate channels even while the lock is on. The next channel write
                    // through a setter makes them equal again.
                    _red = r;
                    _green = g;
                    _blue = b;
                    UpdatePreviewColor();
                }
            }
        }

        private void AddToFavorites_Click(object sender, RoutedEventArgs e)
        {
            // Hex is always non-empty and uppercase, so a repeat of the current color is caught by
            // exact string match.
            if (!string.IsNullOrWhiteSpace(Hex) && !FavoriteColors.Contains(Hex))
            {
                FavoriteColors.Add(Hex);
            }
        }

        private void FavoriteColorRemove_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's DataContext is the favorite string it belongs to; Remove drops only
            // the first equal entry.
            if (sender is MenuItem {DataContext: string colorText})
            {
                if (!string.IsNullOrWhiteSpace(colorText))
                {
                    FavoriteColors.Remove(colorText);
                }
            }
        }
        #endregion
    }
}
