/*
 * Publishes three shell flags with change notification: whether the welcome gate is needed,
 * whether nav pages may be used, and whether the sign-in card shows.
 */
using System.ComponentModel;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportShellFacts : INotifyPropertyChanged
    {
        bool RequiresWelcomeGate { get; }

        bool AreNavPagesSafe { get; }

        bool ShowSignInAccountCard { get; }
    }
}
