/*
 * Builds closed wrapper outlines around the project's rooms. StartAsync gathers all rooms off the
 * calling thread and passes them to an IRegionWrapperService with default options. Each perimeter
 * loop of each resulting mass becomes a red polygon. All polygons go into one EntityChange that is
 * committed asynchronously, so the whole result is a single change. Finding no rooms, getting an
 * empty wrapper, or having no valid loops each end the command unsuccessfully without committing.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;
using DomainLogic.WrapperVolume;
using System.Threading.Tasks;
using System.Threading;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Creates wrapper mass perimeter region linework from all project regions.
/// </summary>
internal class RegionWrapperVolumeCmd : BaseDesignCmd
{
    private readonly IRegionWrapperService _helper;

    /// <summary>
    /// The public constructor uses RegionWrapperService; the internal overload accepts any
    /// IRegionWrapperService, so a different helper can be supplied.
    /// </summary>
    public RegionWrapperVolumeCmd(IProjectData project, Guid drawingId) : this(project, drawingId, new RegionWrapperService())
    {
    }

    internal RegionWrapperVolumeCmd(IProjectData project, Guid drawingId, IRegionWrapperService helper) : base(project, drawingId)
    {
        _helper = helper;
        Name = "regionwrappervolume";
        DisplayName = "Region Wrapper Volume";
        Description = "Build a closed verification wrapper from nearby project regions";
        Summary = "Region Wrapper Volume gathers all Revit, user, and engine regions in the active drawing, runs them through a voxel/SDF closing helper, and draws red perimeter linework for the resulting wrapper volume(s). Use it to verify the overall building mass before any solid-volume workflow is needed.\n\nThe helper uses default settings of 1 ft voxel step, 1 ft horizontal dilation, and 3 ft vertical dilation, so wall-thickness gaps up to ~2 ft and inter-floor plenum gaps up to ~6 ft are automatically bridged.";
        HotKeys = new()
        {
            new ()
            {
                CommandName = Name,
                Key = "v",
                CtrlPressed = true,
                AltPressed = true,
            },
        };
    }

    public override async Task StartAsync(IProgress<ProgressData>? progress = null, CancellationToken cancellationToken = default)
    {
        var regions = await Task.Run(() => RoomSchedule.GetAllRooms(project), cancellationToken);
        // Passing the token to Task.Run only stops the work from starting. This check makes a
        // cancellation that arrives during the room query throw OperationCanceledException before
        // any further step.
        cancellationToken.ThrowIfCancellationRequested();

        if (regions.Length == 0)
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "No source regions found in the active drawing",
                Success = false,
            });
            return;
        }

        var wrapperResult = await Task.Run(() => _helper.BuildWrapper(regions, WrapperVolumeOptions.Default), cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        if (wrapperResult.IsEmpty)
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "No wrapper volume could be created from the source regions",
                Success = false,
            });
            return;
        }

        var change = new EntityChange("Region wrapper volume");
        foreach (var mass in wrapperResult.Masses)
        {
            foreach (var loop in mass.PerimeterLoops)
            {
                // Loops that fail vertex validation are skipped one by one instead of failing the
                // whole command.
                if (Polyline3.ValidVerticies(loop))
                {
                    change.TrackAdded(new Polygon(loop, drawingId)
                    {
                        Color = System.Drawing.Color.FromArgb(225, System.Drawing.Color.Red),
                    });
                }
            }
        }

        // Reached when every loop was rejected; it reuses the empty-wrapper message.
        if (!change.HasChanges)
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "No wrapper volume could be created from the source regions",
                Success = false,
            });
            return;
        }

        var changes = await project.CommitChangeAsync(change, progress, cancellationToken);
        // The message counts masses, not polygons: one mass with three loops still reports a
        // single volume, while 3 masses report "(3 disconnected masses)".
        var massCount = wrapperResult.Masses.Count;
        OnEnded(new DesignerCommandResult
        {
            Status = massCount == 1
                ? "Region wrapper volume created"
                : $"Region wrapper volume created ({massCount} disconnected masses)",
            Success = true,
            Entities = changes,
        });
    }
}
