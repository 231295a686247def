/*
 * Lets export code drop cached materials and reload them from the host with a given designer
 * document.
 */
using System.Threading.Tasks;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportMaterialContext
    {
        void InvalidateCache();

        Task LoadFromRevitWithDesignerAsync(WarpDesignerDocument designerDocument);
    }
}
