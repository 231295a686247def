using System.Threading.Tasks;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Shows the add-in's message dialogs and returns the button the user chose.</summary>
public interface IUserMessageService
{
    Task<ContentDialogResult> ShowAsync(ContentDialog dialog);
}
