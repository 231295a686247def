using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.Display;
using DomainData.Project;
using DomainData.Schedule;
using DomainLogic.Services;
using PDFDrawing.Tables;
using PdfSharp.Pdf;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using UICore;
using UICore.Events;
using static DomainData.Project.Units;

namespace UIToolbars.GridSchedule;

/// <summary>
/// The calc-grid schedule: one row per calc grid and calc path with its results, label and detail
/// editable, CSV and PDF export, Escape back to the designer, and a selected grid shown in the
/// drawing.
/// </summary>
internal class GridScheduleViewModel : BindableNaviableBase
{
    private readonly IProjectData data;
    private readonly IEventAggregator eventAggregator;
    private readonly List<HotKey> hotKeys;
    private GridData? lastSelected;

    public GridScheduleViewModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator, UserAppSettings settings)
        : base(regionManager)
    {
        this.data = data;
        this.eventAggregator = eventAggregator;
        hotKeys = settings.HotKeys;
        CloseCommand = new DelegateCommand(() => regionManager.RequestNavigate("Main", Views.DesignerView));
        ShowGridCommand = new DelegateCommand(ShowGridInDrawing, () => lastSelected != null);
    }

    public ObservableCollection<GridData> TableData { get; } = new();
    public DelegateCommand CloseCommand { get; }
    public DelegateCommand ShowGridCommand { get; }

    public override void OnNavigatedTo(NavigationContext navigationContext) => SetupTable();

    /// <summary>Rebuilds the rows from the project's calc grids and paths, ordered by label.</summary>
    internal void SetupTable()
    {
        lastSelected = null;
        TableData.Clear();
        TableData.AddRange(BuildRows(data));
        ShowGridCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// One row per calc area. The target average is shown in display units, and the average cell
    /// carries the target in brackets when there is one.
    /// </summary>
    internal static List<GridData> BuildRows(IProjectData data)
    {
        var areas = data.GetEntityType<CalcGrid>().Cast<ICalcArea>()
            .Concat(data.GetEntityType<CalcPath>().Cast<ICalcArea>());
        return areas.Select(area =>
        {
            var ave = area.Criteria?.Average;
            float? target = ave is null ? null : (float)ShowValue((double)ave, UnitKind.ILLUMINANCE);
            return new GridData
            {
                Id = area.Id,
                Label = area.Label,
                Detail = area.Detail,
                TargetAverage = target,
                Average = area.Results?.AverageStringNoUnit is { } a ? (target.HasValue ? $"{a} ({target:N0})" : a) : "--",
                AverageBelowTarget = area.Results?.AverageBelowTarget,
                Maximum = area.Results?.MaximumString,
                Minimum = area.Results?.MinimumString,
                MaxMin = area.Results?.MaxMinRatioString,
                AveMin = area.Results?.AveMinRatioString,
                Bounds = area.BoundingBox(),
            };
        }).OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Writes an edited label or detail back to its calc grid or path as one tracked change.</summary>
    internal void ApplyEdit(GridData row)
    {
        var change = new EntityChange { Label = "Edit Calc Grid" };
        if (data.GetEntity<CalcGrid>(row.Id) is CalcGrid grid)
        {
            if (grid.Label == row.Label && grid.Detail == row.Detail) return;
            grid.Label = row.Label;
            grid.Detail = row.Detail;
            change.TrackChanged(new[] { grid });
        }
        else if (data.GetEntity<CalcPath>(row.Id) is CalcPath path)
        {
            if (path.Label == row.Label && path.Detail == row.Detail) return;
            path.Label = row.Label;
            path.Detail = row.Detail;
            change.TrackChanged(new[] { path });
        }
        else return;
        data.CommitChange(change);
    }

    public void SelectRow(GridData selected)
    {
        lastSelected = selected;
        ShowGridCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Goes back to the designer and zooms to the selected area.</summary>
    private void ShowGridInDrawing()
    {
        if (lastSelected?.Bounds is null) return;
        regionManager.RequestNavigate("Main", Views.DesignerView);
        eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState
        {
            CameraAction = CameraAction.ZOOM_TO_BOUNDS,
            ViewBounds = lastSelected.Bounds
        });
    }

    internal void WriteTableToCSV(string filePath)
    {
        filePath = Path.ChangeExtension(filePath, ".csv");
        var dataTable = ScheduleDataTable.GridDataToTable(TableData.ToList(), "F2");
        CsvWriter.DataTableToCSV(dataTable, filePath);
    }

    internal void WriteTableToPDF(string filePath)
    {
        filePath = Path.ChangeExtension(filePath, ".pdf");
        var dataTable = ScheduleDataTable.GridDataToTable(TableData.ToList(), "F2");
        var settings = new PdfTableSettings { Title = "Calculation Grids" };
        using PdfDocument document = new PdfTableExporter().Export(dataTable, settings);
        document.Save(filePath);
    }

    /// <summary>Escape closes the schedule; true when the key was handled.</summary>
    internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        var hotKey = hotKeys.FirstOrDefault(h => h.Key == keyValue && h.ShiftPressed == shiftPressed
            && h.CtrlPressed == ctrlPressed && h.AltPressed == altPressed);
        if (hotKey?.CommandName != "EscapeCommand") return false;
        if (CloseCommand.CanExecute()) CloseCommand.Execute();
        return true;
    }
}
