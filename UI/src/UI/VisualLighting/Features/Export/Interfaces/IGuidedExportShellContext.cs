/*
 * Tracks the guided walkthrough with a settable completion flag, a view-switching flag, a hook for
 * leaving the page and a completion call.
 */
using System.ComponentModel;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IGuidedExportShellContext : INotifyPropertyChanged
    {
        bool IsGuidedExportWalkthroughComplete { get; set; }

        bool IsViewSwitching { get; }

        void OnPageNavigatedFrom();

        void CompleteGuidedExportWalkthrough();
    }
}
