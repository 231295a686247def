/*
 * Lets project code reload materials from the host asynchronously, drop the cache and watch the
 * busy flag.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Project.Interfaces
{
    public interface IProjectMaterialContext : INotifyPropertyChanged
    {
        bool IsBusy { get; }

        Task LoadFromRevitAsync();

        void InvalidateCache();
    }
}
