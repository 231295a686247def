using System;
using System.ComponentModel;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportSceneDocumentContext : INotifyPropertyChanged
    {
        WarpDesignerDocument DesignerDocument { get; }

        /// <summary>True when the open project keeps a designer document from an earlier session.</summary>
        bool HasSavedDesignerDocument { get; }

        /// <summary>
        /// Returns bool?, so null is a third answer besides selected and not selected.
        /// </summary>
        bool? GetSceneSelected(Guid sceneId);

        void SetSceneSelected(Guid sceneId, bool isSelected);
    }
}
