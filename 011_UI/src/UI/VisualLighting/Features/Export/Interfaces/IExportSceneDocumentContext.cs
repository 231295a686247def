using System;
using System.ComponentModel;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportSceneDocumentContext : INotifyPropertyChanged
    {
        WarpDesignerDocument DesignerDocument { get; }

        /// <summary>
        /// Returns bool?, so null is a third answer besides selected and not selected.
        /// </summary>
        bool? GetSceneSelected(Guid sceneId);

        void SetSceneSelected(Guid sceneId, bool isSelected);
    }
}
