/*
 * Turns one drawing of the project data into a WarpDesignerDocument, with an optional calculation
 * boundary region.
 */
using DomainData.Project;
using DomainLogic.Services;
using System;
using Turbolift.WarpClasses;
using DomainData.DrawingEntity;

namespace DomainLogic.Serializers
{
    internal interface IWarpSerializer
    {
        WarpDesignerDocument SerializeProject(IProjectData projectData, Guid drawingId, Region calcBoundary = null);
    }
}
