/*
 * Backs the settings panel: theme, trackpad input, length and illuminance units, default LLF and
 * grid decimal places. Theme, trackpad, LLF and decimals start from UserAppSettings, while the
 * units come from the project's first ProjectSettings entity, or from a fresh instance when the
 * project has none. Unit edits go through SaveSettings and LLF or decimal edits through
 * UpdateProjectSettings; both build an EntityChange and hand it to IProjectData.CommitChange.
 * ProjectSettings changes reported by the project are copied back into the fields. The theme and
 * unit bools each have an int index twin for two-entry selectors, where 1 means dark, Feet or Fc.
 */
using DomainData.Project;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System.Linq;
using System.Windows;
using UICore;
using UICore.Events;
using UICore.LogReader;
using UITheme;

namespace UIToolbars.Settings
{
    class SettingsViewModel : BindableNaviableBase
    {
        private readonly IEventAggregator eventAggregator;
        private bool isDarkTheme;
        private bool trackpadInput;
        private readonly UserAppSettings settings;
        private readonly IProjectData data;
        private Visibility showDebugColumn;
        private bool lengthIsFeet;
        private bool illuminanceIsFc;
        /// <summary>
        /// Replaced in the constructor by the project's own entity when one exists, so unit edits
        /// then modify that entity in place.
        /// </summary>
        private readonly ProjectSettings _projectSettings = new ProjectSettings();
        private float _defaultLLF = 1.0f;
        private int _defaultGridDecimals = 1;

        public SettingsViewModel(IEventAggregator eventAggregator, UserAppSettings settings, IProjectData data, IRegionManager regionManager) : base(regionManager)
        {
            this.data = data;
            this.eventAggregator = eventAggregator;
            this.settings = settings;
            this.isDarkTheme = settings.ThemeIsDark;
            this.trackpadInput = settings.TrackpadInput;
            var sets = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            if(sets != null)
            {
                _projectSettings = sets;
            }
            lengthIsFeet = _projectSettings.LengthUnit == DomainData.Project.Units.LengthUnit.Feet;
            illuminanceIsFc = _projectSettings.IlluminanceUnit == DomainData.Project.Units.IlluminanceUnit.Fc;
            // Keeps the panel in step when the project data reports ProjectSettings changes.
            data.OnEntityChange += Data_OnEntityChange;
            _defaultLLF = settings.DefaultLLF;
            _defaultGridDecimals = settings.DefaultGridDecimals;
            this.ShowDebugColumn = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed;

            NavigateToHotkeySettingsCommand = new DelegateCommand(
                () => regionManager.RequestNavigate(NavigationRegion, nameof(Views.HotkeySettingsView))
            );
        }

        /// <summary>
        /// Copies from the first changed ProjectSettings into the fields directly rather than
        /// through the property setters, since those setters would commit a new change back; the
        /// global Units are updated and the string and index properties raised so bindings refresh.
        /// </summary>
        private void Data_OnEntityChange(object sender, IEntityChange e)
        {
            if(e.ChangeHas<ProjectSettings>())
            {
                var sett = e.GetChanged().OfType<ProjectSettings>().FirstOrDefault();
                if(sett != null)
                {
                    _defaultLLF = sett.DefaultLLF;
                    _defaultGridDecimals = sett.GridDecimalPlaces;
                    _projectSettings.LengthUnit = sett.LengthUnit;
                    _projectSettings.IlluminanceUnit = sett.IlluminanceUnit;
                    lengthIsFeet = _projectSettings.LengthUnit == DomainData.Project.Units.LengthUnit.Feet;
                    illuminanceIsFc = _projectSettings.IlluminanceUnit == DomainData.Project.Units.IlluminanceUnit.Fc;
                    DomainData.Project.Units.SetLengthUnit(_projectSettings.LengthUnit);
                    DomainData.Project.Units.SetIlluminanceUnit(_projectSettings.IlluminanceUnit);
                    RaisePropertyChanged(nameof(DefaultLLF));
                    RaisePropertyChanged(nameof(DefaultGridDecimals));
                    RaisePropertyChanged(nameof(LengthUnitIndex));
                    RaisePropertyChanged(nameof(IlluminanceUnitIndex));
                }
            }
        }

        public bool IsDarkTheme
        {
            get => isDarkTheme;
            set
            {
                // The steps below run even when the value is unchanged: the theme is reloaded,
                // stored in UserAppSettings and announced through ThemeChangedEvent.
                SetProperty(ref isDarkTheme, value);
                var newTheme = isDarkTheme ? ThemeType.Dark : ThemeType.Light;
                Theme.LoadThemeType(newTheme);
                settings.ThemeIsDark = isDarkTheme;
                eventAggregator.GetEvent<ThemeChangedEvent>().Publish(new ThemeState
                {
                    Dark = newTheme == ThemeType.Dark
                });
                RaisePropertyChanged(nameof(ThemeIndex));
            }
        }

        /// <summary>
        /// 0 is light and 1 dark; any other value written selects light, for example 2.
        /// </summary>
        public int ThemeIndex
        {
            get => isDarkTheme ? 1 : 0;
            set => IsDarkTheme = value == 1;
        }
        public bool LengthIsFeet
        {
            get => lengthIsFeet;
            set
            {
                // Switching to false selects Meter; SaveSettings then commits the unit and updates
                // the global Units.
                SetProperty(ref lengthIsFeet, value);
                _projectSettings.LengthUnit = lengthIsFeet ? DomainData.Project.Units.LengthUnit.Feet : DomainData.Project.Units.LengthUnit.Meter;
                SaveSettings();
                RaisePropertyChanged(nameof(LengthUnitIndex));
            }
        }
        public int LengthUnitIndex
        {
            get => lengthIsFeet ? 1 : 0;
            set => LengthIsFeet = value == 1;
        }

        public bool IlluminanceIsFc
        {
            get => illuminanceIsFc;
            set
            {
                SetProperty(ref illuminanceIsFc, value);
                _projectSettings.IlluminanceUnit = illuminanceIsFc ? DomainData.Project.Units.IlluminanceUnit.Fc : DomainData.Project.Units.IlluminanceUnit.Lx;
                SaveSettings();
                RaisePropertyChanged(nameof(IlluminanceUnitIndex));
            }
        }
        public int IlluminanceUnitIndex
        {
            get => illuminanceIsFc ? 1 : 0;
            set => IlluminanceIsFc = value == 1;
        }

        public Visibility ShowDebugColumn
        {
            get => showDebugColumn;
            set => SetProperty(ref showDebugColumn, value);
        }
        public DelegateCommand NavigateToHotkeySettingsCommand { get; }

        /// <summary>
        /// Text input from the view: a string that float.TryParse rejects, such as "abc", is
        /// ignored and the last value stays; "0.8" is stored in the project settings object,
        /// UserAppSettings and the field, then committed by UpdateProjectSettings.
        /// </summary>
        public string DefaultLLF
        {
            get => _defaultLLF.ToString();
            set
            {
                float f = -1;
                if(float.TryParse(value, out f))
                {
                    _projectSettings.DefaultLLF = f;
                    settings.DefaultLLF = _projectSettings.DefaultLLF;
                    SetProperty(ref _defaultLLF, settings.DefaultLLF);
                    UpdateProjectSettings();
                }
            }
        }

        public bool TrackpadInput
        {
            get => trackpadInput;
            set
            {
                // Stored in UserAppSettings at once; no project change is committed for this
                // value.
                trackpadInput = value;
                settings.TrackpadInput = value;
                SetProperty(ref trackpadInput, value);
            }
        }
        public string DefaultGridDecimals
        {
            get => _defaultGridDecimals.ToString();
            set
            {
                int i = -1;
                // Any integer is accepted here, negative ones included; non-numeric text leaves
                // the value as it was.
                if(int.TryParse(value, out i))
                {
                    _projectSettings.GridDecimalPlaces = i;
                    settings.DefaultGridDecimals = _projectSettings.GridDecimalPlaces;
                    SetProperty(ref _defaultGridDecimals, settings.DefaultGridDecimals);
                    UpdateProjectSettings();
                }
            }
        }


        /// <summary>
        /// Reads the project's current ProjectSettings entity rather than the local copy, copies
        /// LLF and decimal places from UserAppSettings into it and commits it under the label
        /// "Settings Changed"; when the project has no such entity nothing is committed.
        /// </summary>
        private void UpdateProjectSettings()
        {
            var current = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            if (current != null)
            {
                current.DefaultLLF = settings.DefaultLLF;
                current.GridDecimalPlaces = settings.DefaultGridDecimals;
                var change = new EntityChange
                {
                    Label = "Settings Changed"
                };
                change.TrackChanged(new[] { current });
                data.CommitChange(change);
            }
        }

        /// <summary>
        /// Static helper that runs the LogParser passes over the given directory in a fixed order:
        /// commands, camera, tabs, then errors.
        /// </summary>
        public static void ParseLogs(string directory)
        {
            var logger = new LogParser(directory);
            logger.Commands();
            logger.Camera();
            logger.Tabs();
            logger.ParseErrors();
        }

        /// <summary>
        /// Sets the global units first, then commits the local settings object unlabeled; when the
        /// project had no ProjectSettings this is the instance created by this view model.
        /// </summary>
        private void SaveSettings()
        {
            if(_projectSettings != null)
            {
                DomainData.Project.Units.SetLengthUnit(_projectSettings.LengthUnit);
                DomainData.Project.Units.SetIlluminanceUnit(_projectSettings.IlluminanceUnit);
                var change = new EntityChange();
                change.TrackChanged(new[] { _projectSettings });
                data.CommitChange(change);
            }
        }
    }
}
