/*
 * Supplies the status bar's texts from application events: cursor coordinates, drawing command
 * messages with their level, calculation progress, and a calculation-mode label taken from the
 * active scene. The constructor subscribes to three Prism events and to the project's
 * entity-change notifications. Each handler rewrites one or two bindable properties through
 * SetProperty, which notifies the view only when a value differs. Status is written by both
 * command messages and progress reports, so whichever arrived last is shown.
 */
using System.Runtime.CompilerServices;
using DomainData.Project;
using DomainLogic.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using UICore;
using UICore.Events;
using UIToolbars.Services;

namespace UIToolbars.StatusBar
{
    public class StatusModel : BindableBase
    {
        private StatusLevel level;
        private readonly SceneController sceneInfo;

        public StatusModel(IEventAggregator eventAggregator, IRegionManager regionManager, IProjectData data)
        {
            // Coordinate updates are marshalled to the UI thread, while the other two
            // subscriptions run on the publisher's thread.
            eventAggregator.GetEvent<CoordinatesEvent>().Subscribe(OnCoordinatesChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<DrawingCommandStatusEvent>().Subscribe(OnCommandStatusChanged);
            eventAggregator.GetEvent<CalculationProgressEvent>().Subscribe(OnCalculationProgress);

            sceneInfo = new SceneController(data);
            data.OnEntityChange += OnProjectChanged;
        }

        private void OnCalculationProgress(CalculationProgressData data)
        {
            // A null message clears the status.
            if (data.Message == null)
            {
                Status = string.Empty;
                return;
            }

            // NUL characters are stripped before parsing. With a parsed progress of 42 the text
            // becomes the parsed status followed by " : 42%", and a progress of zero or less
            // clears it.
            var lastLine = data.Message.Replace("\0", "");
            var progress = EngineStatusParse.ParseProgess(lastLine);
            if (progress > 0)
            {
                var status = EngineStatusParse.ParseStatus(lastLine);
                Status = $"{status} : {progress}%";
            }
            else
            {
                Status = string.Empty;
            }
        }

        private void OnProjectChanged(object? sender, IEntityChange e)
        {
            // Only scene definition or settings changes can alter the displayed values, so other
            // edits are ignored. With no active scene the previous label stays.
            if (e.ChangeHas<DomainData.Scene.SceneDefinition>() ||
                e.ChangeHas<DomainData.Scene.SceneSettings>())
            {
                var scene = sceneInfo.GetActiveScene();
                if (scene != null)
                {
                    if (scene.DisplayedValues == DomainData.Calc.Point.CalcValueType.Direct)
                    {
                        CalcMode = "Direct Only";
                    }
                    else
                    {
                        CalcMode = "";
                    }
                }
            }
        }

        private void OnCoordinatesChanged(CursorCoordinates coords)
        {
            if (coords.SnapData != null)
            {
                // When snap data is present, the snapped point and its type are shown instead of
                // the raw mouse position.
                Coords = $"{coords.SnapData.PointType.GetDisplayName()} Snap to X: {CoordPartToString(coords.SnapData.Point.X)}" +
                         $" Y: {CoordPartToString(coords.SnapData.Point.Y)} Z: {CoordPartToString(coords.SnapData.Point.Z)}";
            }
            else
            {
                Coords = $"X: {CoordPartToString(coords.MousePoint.X)} Y: {CoordPartToString(coords.MousePoint.Y)} Z: {CoordPartToString(coords.MousePoint.Z)}";
            }
        }

        private static string CoordPartToString(double x)
        {
            // Values within 0.00001 of zero print as 0.00, so noise such as -0.000004 never shows
            // as -0.00. NaN fails both comparisons and reaches the check below, which returns
            // "--".
            if (x > -0.00001 && x < 0.00001)
            {
                return "0.00";
            }

            if (!double.IsRealNumber(x))
            {
                return "--";
            }

            // Real values are converted by Units.ShowValue for the Xy kind, then formatted with
            // two decimals and group separators.
            return Units.ShowValue(x, Units.UnitKind.Xy).ToString("N2");
        }

        private void OnCommandStatusChanged(DrawingCommandStatus command)
        {
            Level = command.Level;
            Status = command.Message;
        }

        /// <summary>
        /// Placeholder texts are shown until the first event arrives.
        /// </summary>
        private string coords = "X: -- Y: -- Z: --";
        public string Coords
        {
            get { return coords; }
            set { SetProperty(ref coords, value); }
        }

        private string status = "...";
        public string Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }

        private string calcMode = "";
        public string CalcMode
        {
            get { return calcMode; }
            set { SetProperty(ref calcMode, value); }
        }

        public StatusLevel Level
        {
            get { return level; }
            set { SetProperty(ref level, value); }
        }
    }
}
