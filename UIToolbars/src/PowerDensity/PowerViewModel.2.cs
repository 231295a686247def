/*
 * Builds the power density schedule, one row per room with lighting wattage, from the project's
 * rooms, levels and product wattages. Navigating to the view rebuilds the table. Grid selection is
 * stored through SelectRow, which enables ShowGridCommand, and the Escape hot key runs
 * CloseCommand. Failures while building are published on the event aggregator and switch the view
 * from table to error panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using UICore;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using UICore.Events;
using DomainData.DrawingEntity;
using DomainLogic.Services;
using DomainData.Schedule;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace UIToolbars.PowerDensity
{
    class PowerViewModel : BindableNaviableBase
    {
        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand ShowGridCommand { get; private set; }
        /// <summary>
        /// The table is rebuilt on every navigation, so it reflects the project as it is now.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            SetupTable();
        }

        private readonly Prism.Events.IEventAggregator _eventAggregator;

        private readonly List<HotKey> hotKeys;

        private readonly IProjectData data;

        private Visibility showBack = Visibility.Collapsed;
        public Visibility ShowBack
        {
            get => showBack;
            set => SetProperty(ref showBack, value);
        }

        private string powerDensityHeader;
        private string areaHeader;
        private Visibility showTable;
        private Visibility showError;

        public ObservableCollection<PowerData> TableData { get; set; }
        List<PowerData> backingData { get; set; }
        /// <summary>
        /// True after SelectRow stores a row. SetupTable resets it to false.
        /// </summary>
        public bool CanShow => _lastSelected is not null;

        public bool OnlyRoomWithProducts { get; set; }
        public string PowerDensityHeader
        {
            get => powerDensityHeader;
            set => SetProperty(ref powerDensityHeader, value);
        }
        public string AreaHeader
        {
            get => areaHeader;
            set => SetProperty(ref areaHeader, value);
        }
        public Visibility ShowTable
        {
            get => showTable;
            set => SetProperty(ref showTable, value);
        }
        public Visibility ShowError
        {
            get => showError;
            set => SetProperty(ref showError, value);
        }
        private PowerData _lastSelected { get; set; }
        /// <summary>
        /// Rebuilds both collections from scratch. The same rows go into TableData for the grid and
        /// into backingData for CSV export. If anything throws, the grid is emptied, the exception
        /// is published with this method's name as source, and the error panel replaces the table.
        /// </summary>
        internal void SetupTable()
        {
            try
            {
                ShowTable = Visibility.Visible;
                ShowError = Visibility.Collapsed;
                _lastSelected = null;
                // Both lists are cleared first, so repeated navigation does not duplicate rows.
                TableData.Clear();
                backingData.Clear();
                var service = new DomainLogic.Services.ProductSchedule(data);
                var floors = data.GetEntityType<Level>();
                PowerDensityHeader = $"Watts/{Units.GetUnitAbbreviation(Units.UnitKind.SquareFoot)}";
                AreaHeader = $"Area {Units.GetUnitAbbreviation(Units.UnitKind.SquareFoot)}";
                var allWattage = service.GetAllProductWattage();
                var allRooms = service.GetProductsByRoom();
                foreach (var room in allRooms)
                {
                    // A room with no floor gets area -1, which shows as "-1.00" and leaves
                    // PowerDensity blank.
                    double area = room.Key.GetFloor()?.Area() ?? -1;
                    double wattage = DomainLogic.Services.ProductSchedule.CalcWattage(room.Value, allWattage);
                    // A room whose products give no positive wattage gets no row at all.
                    if (wattage <= 0) continue;
                    // Finds the level by the room's Level id. With no match, Floor is shown as an
                    // empty string.
                    var floor = floors.FirstOrDefault(floors => floors.Id == room.Key.Level);
                    // Numbers are formatted here as text. For example, 120 W over 60 units of area
                    // gives PowerDensity "2.00" and Watts "120.00".
                    var power = new PowerData
                    {
                        Id = room.Key.Id,
                        Room = room.Key.Label,
                        Floor = floor?.Name ?? "",
                        PowerDensity = area > 0 ? (wattage / area).ToString("N2") : string.Empty,
                        Quantity = room.Value.Length,
                        Area = area.ToString("N2"),
                        Watts = wattage.ToString("N2"),
                        Bounds = room.Key.BoundingBox()
                    };
                    backingData.Add(power);
                }
                // The grid receives rows only after every room has been processed.
                TableData.AddRange(backingData);
                // The selection was cleared above, so the command's enabled state must be
                // re-queried.
                ShowGridCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                TableData.Clear();
                _eventAggregator.GetEvent<HandledExceptionEvent>().Publish(new HandledExceptionData
                {
                    Exception = ex,
                    Source = "PowerViewModel.SetupTable"
                });
                ShowError = Visibility.Visible;
                ShowTable = Visibility.Collapsed;
            }
        }
        private void CloseSchedule()
        {
            // Returns the Main region to the designer view.
            regionManager.RequestNavigate("Main", "DesignerView");
        }

        /// <summary>
        /// Forces a csv extension: "report.txt" and "report" both become "report.csv". It writes
        /// backingData, the rows from the last SetupTable, with the "F2" format.
        /// </summary>
        internal void WriteTableToCSV(string filePath)
        {
            filePath = Path.ChangeExtension(filePath, "csv");
            var dataTable = ScheduleDataTable.PowerDataToTable(backingData, "F2");
            CsvWriter.DataTableToCSV(dataTable, filePath);
        }

        /// <summary>
        /// Builds a table whose six columns match the grid, all typed as string, with one row per
        /// item in input order.
        /// </summary>
        private static DataTable ConvertToDataTable(IEnumerable<PowerData> gridData)
        {
            var table = new DataTable();

            // Add columns (same as the grid)
            table.Columns.Add("Room", typeof(string));
            table.Columns.Add("Floor", typeof(string));
            table.Columns.Add("PowerDensity", typeof(string));
            table.Columns.Add("Quantity", typeof(string));
            table.Columns.Add("Area", typeof(string));
            table.Columns.Add("Watts", typeof(string));

            // Add rows
            foreach (var item in gridData)
            {
                DataRow row = table.NewRow();
                row["Room"] = item.Room;
                row["Floor"] = item.Floor;
                row["PowerDensity"] = item.PowerDensity;
                row["Quantity"] = item.Quantity;
                row["Area"] = item.Area;
                row["Watts"] = item.Watts;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Does nothing until a row is selected. When the back option is visible, it first
        /// navigates to the designer. It then publishes the selected room's Id, unless that Id is
        /// Guid.Empty.
        /// </summary>
        private void ShowGridInDrawing()
        {
            if(_lastSelected is null) return;
            if(ShowBack == Visibility.Visible)
            {
                regionManager.RequestNavigate("Main", "DesignerView");
            }
            if(_lastSelected.Id != Guid.Empty)
            {
                _eventAggregator.GetEvent<RoomSelectedEvent>().Publish(_lastSelected.Id);
            }
        }

        /// <summary>
        /// Stores the clicked row as the target of ShowGridCommand and refreshes that command's
        /// enabled state.
        /// </summary>
        public void SelectRow(PowerData selected)
        {
            _lastSelected = selected;
            ShowGridCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Only the hot key mapped to "EscapeCommand" is acted on. It returns true, so the key
        /// counts as handled, even when CloseCommand cannot execute. Every other key returns false
        /// and passes on.
        /// </summary>
        internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            string commandId = GetCommandIdForHotKey(keyValue, shiftPressed, ctrlPressed, altPressed);
            if (commandId == "EscapeCommand")
            {
                if (CloseCommand.CanExecute())
                {
                    CloseCommand.Execute();
                }
                return true;
            }
            else { return false; }
        }
        /// <summary>
        /// Returns the first hot key whose key text and all three modifier flags match exactly, or
        /// null when none does.
        /// </summary>
        private string? GetCommandIdForHotKey(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            foreach (var item in hotKeys)
            {
                if (item.Key == keyValue && item.ShiftPressed == shiftPressed && item.CtrlPressed == ctrlPressed && item.AltPressed == altPressed)
                {
                    return item.CommandName;
                }
            }
            return null;
        }

    }
}
