/*
 * Builds a per-room power density table from the project's product schedule, shows it, exports it
 * to CSV or PDF, and lets the user jump to a chosen room in the drawing. SetupTable runs on every
 * navigation to this view and rebuilds both backingData and the bound TableData from scratch.
 * SelectRow stores the chosen row and refreshes ShowGridCommand, which ShowGridInDrawing then uses
 * to publish that room's Id. Key presses are matched against the user's hot key settings, and only
 * the escape command is acted on.
 */
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Schedule;
using DomainLogic.Services;
using PDFDrawing.Tables;
using PdfSharp.Pdf;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xaml;
using UICore;
using UICore.Events;

namespace UIToolbars.PowerDensity;
using ProductSchedule = DomainLogic.Services.ProductSchedule;

internal class PowerViewModel : BindableNaviableBase
{
    public DelegateCommand CloseCommand { get; private set; }
    public DelegateCommand ShowGridCommand { get; private set; }

    private readonly IProjectData data;
    private readonly IEventAggregator _eventAggregator;
    private readonly List<HotKey> hotKeys;

    private Visibility showBack;
    public Visibility ShowBack
    {
        get => showBack;
        set => SetProperty(ref showBack, value);
    }

    private string powerDensityHeader;
    private string areaHeader;

    private Visibility showTable;
    public Visibility ShowTable
    {
        get => showTable;
        set => SetProperty(ref showTable, value);
    }
    private Visibility showError;
    public Visibility ShowError
    {
        get => showError;
        set => SetProperty(ref showError, value);
    }

    public ObservableCollection<PowerData> TableData { get; set; }
    /// <summary>
    /// Sorted rows kept apart from the bound collection; both exports read this list rather than
    /// TableData.
    /// </summary>
    private List<PowerData> backingData { get; set; }
    private PowerData _lastSelected { get; set; }

    /// <summary>
    /// ShowGridCommand only re-reads this when RaiseCanExecuteChanged is called, so any code that
    /// changes _lastSelected must raise it, as SetupTable and SelectRow do.
    /// </summary>
    public bool CanShow => _lastSelected != null;

    public bool OnlyRoomWithProducts { get; set; }
    public string PowerDensityHeader { get => powerDensityHeader; set => SetProperty(ref powerDensityHeader, value); }
    public string AreaHeader { get => areaHeader; set => SetProperty(ref areaHeader, value); }

    public PowerViewModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator, UserAppSettings settings)
        : base(regionManager)
    {
        this.data = data;
        _eventAggregator = eventAggregator;
        hotKeys = settings.HotKeys;
        TableData = new ObservableCollection<PowerData>();
        backingData = new List<PowerData>();
        ShowBack = Visibility.Collapsed;
        CloseCommand = new DelegateCommand(CloseSchedule);
        ShowGridCommand = new DelegateCommand(ShowGridInDrawing, () => CanShow);
    }

    public override void OnNavigatedTo(NavigationContext navigationContext) => SetupTable();

    internal void SetupTable()
    {
        try
        {
            ShowTable = Visibility.Visible;
            ShowError = Visibility.Collapsed;
            // The rows are rebuilt below, so a kept selection would point at a row that is no
            // longer in the table.
            _lastSelected = null;
            TableData.Clear();
            backingData.Clear();
            var scheduleService = new ProductSchedule(data);
            var floors = data.GetEntityType<Level>();

            PowerDensityHeader = "Watts/" + Units.GetUnitAbbreviation(Units.UnitKind.Meters);
            AreaHeader = "Area " + Units.GetUnitAbbreviation(Units.UnitKind.Meters);

            var allWattages = scheduleService.GetAllProductWattage();
            var roomProducts = scheduleService.GetProductsByRoom();
            // Calculate all the power densities in one pass
            var entries = new List<(double levelElevation, PowerData data)>();
            foreach (var room in roomProducts)
            {
                // Floor area of the room, or -1 when it has no floor; -1 gives an empty power
                // density while Area still shows "-1.00".
                var floor = room.Key.GetFloor()?.Area() ?? -1;
                var roomWattage = ProductSchedule.CalcWattage(room.Value, allWattages);
                // Rooms whose products total zero or negative watts are left out of the table
                // entirely.
                if (roomWattage <= 0)
                {
                    continue;
                }

                var level = floors.FirstOrDefault(floors => floors.Id == room.Key.Level);
                // PowerDensity is watts over area, for example 1200 W in a room of area 60 gives
                // "20.00".
                var entry = new PowerData()
                {
                    Id = room.Key.Id,
                    Room = room.Key.Label,
                    Floor = level?.Name ?? "",
                    PowerDensity = floor > 0 ? (roomWattage / floor).ToString("N2") : string.Empty,
                    Quantity = room.Value.Length,
                    Area = floor.ToString("N2"),
                    Watts = roomWattage.ToString("N2"),
                    Bounds = room.Key.BoundingBox(),
                };
                // Rooms with no matching level sort as elevation 0.
                entries.Add((level?.Elevation ?? default, entry));
            }

            // Rows are ordered by level elevation ascending, then by room label within a level.
            backingData = entries.OrderBy(entry => entry.levelElevation).ThenBy(entry => entry.data.Room).Select(entry => entry.data).ToList();
            TableData.AddRange(backingData);
            // Re-evaluates the command now that the selection has been cleared.
            ShowGridCommand.RaiseCanExecuteChanged();
        }
        catch (Exception exc)
        {
            TableData.Clear();
            // The failure is published rather than rethrown, and the view then swaps the table for
            // the error panel.
            _eventAggregator.GetEvent<HandledExceptionEvent>().Publish(new HandledExceptionData()
            {
                Exception = exc,
                Source = "PowerViewModel.SetupTable",
            });
            ShowError = Visibility.Visible;
            ShowTable = Visibility.Collapsed;
        }
    }

    private void CloseSchedule() => regionManager.RequestNavigate("Main", "DesignerView");

    internal void WriteTableToCSV(string filePath)
    {
        //Ensures csv extension
        filePath = Path.ChangeExtension(filePath, ".csv");
        // Path.ChangeExtension replaces any existing extension, so "report.txt" becomes
        // "report.csv"; values are written with "F2" formatting.
        var dataTable = ScheduleDataTable.PowerDataToTable(backingData, "F2");
        CsvWriter.DataTableToCSV(dataTable, filePath);
    }

    internal void WriteTableToPDF(string filePath)
    {
        //Ensures pdf extension
        filePath = Path.ChangeExtension(filePath, ".pdf");
        var dataTable = ScheduleDataTable.PowerDataToTable(backingData, "F2");
        var exporter = new PdfTableExporter();
        // Six headers; the two unit headers come from properties set by SetupTable, so they stay
        // null if it has not run.
        var settings = new PdfTableSettings
        {
            Title = "Power Density",
            ColumnHeaders = ["Room", "Floor", PowerDensityHeader, "Quantity", AreaHeader, "Total Watts"]
        };

        using PdfDocument document = exporter.Export(dataTable, settings);
        document.Save(filePath);
    }

    private void ShowGridInDrawing()
    {
        if (_lastSelected == null) return;
        // When ShowBack is visible, the view navigates back to the designer before publishing the
        // room selection.
        if (ShowBack == Visibility.Visible)
            regionManager.RequestNavigate("Main", "DesignerView");
        // Rows with an empty Id publish no event, though any navigation above has already
        // happened.
        if (_lastSelected.Id != Guid.Empty)
            _eventAggregator.GetEvent<RoomSelectedEvent>().Publish(_lastSelected.Id);
    }
    public void SelectRow(PowerData selected)
    {
        _lastSelected = selected;
        ShowGridCommand.RaiseCanExecuteChanged();
    }

    internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        var commandId = GetCommandIdForHotKey(keyValue, shiftPressed, ctrlPressed, altPressed);
        // Only the escape command is handled; every other key returns false so it passes through.
        return commandId switch
        {
            "EscapeCommand" => HandlePreviewEscapePressed(),
            _ => false,
        };
        bool HandlePreviewEscapePressed()
        {
            if (CloseCommand.CanExecute())
            {
                CloseCommand.Execute();
            }
            // Reports the key as handled even when CloseCommand cannot execute.
            return true;
        }
    }

    private string GetCommandIdForHotKey(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        // The first entry in settings order wins, and all three modifiers must match exactly, so
        // Ctrl+Shift+X does not match a Ctrl+X entry; null means no match.
        foreach (var hotKey in hotKeys)
        {
            if (hotKey.Key != keyValue) continue;
            if (hotKey.ShiftPressed != shiftPressed) continue;
            if (hotKey.CtrlPressed != ctrlPressed) continue;
            if (hotKey.AltPressed != altPressed) continue;
            return hotKey.CommandName;
        }
        return null;
    }
}
