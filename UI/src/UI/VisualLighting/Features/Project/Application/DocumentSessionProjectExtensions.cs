using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;

using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>The host project a document session works on.</summary>
public static class DocumentSessionProjectExtensions
{
    extension(DocumentSession session)
    {
        /// <summary>The session's host project (the active document).</summary>
        public SessionProject Project => new();
    }

    public sealed class SessionProject
    {
        /// <summary>The host's active view.</summary>
        public View? ActiveView => Context.ActiveView;
    }
}
