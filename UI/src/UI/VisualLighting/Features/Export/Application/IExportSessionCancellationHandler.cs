/*
 * Lists the steps of cancelling an export session, from stopping work and clearing state to
 * tearing down, reinitializing and refreshing the UI.
 */
using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Export.Application
{
    internal interface IExportSessionCancellationHandler
    {
        void CancelActiveWork();

        void ClearImportState();

        void TearDownSession();

        void ClearSavedSessionState();

        void EnterCancelRequestedState();

        Task ReinitializeAsync();

        void ExitCancelRequestedState();

        void RefreshUi();
    }
}
