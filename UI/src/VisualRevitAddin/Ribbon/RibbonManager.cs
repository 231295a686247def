using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using VisualRevitAddin.Commands;
using VisualRevitAddin.Ribbon;

namespace VisualRevitAddin;

/// <summary>
/// The add-in's ribbon: a tab with the button that opens the add-in's window, and a scenes panel whose
/// dropdown switches the active view between the model's own lighting (Revit) and the designer
/// document's scenes (up to ten).
/// </summary>
public static class RibbonManager
{
    public const string TabName = "Visual Lighting";
    public const string ScenePanelName = "Scenes";
    public const int MaxScenes = 10;

    private static readonly List<PushButton> SceneButtons = new();

    /// <summary>The dropdown; its text names the scene the active view shows.</summary>
    public static PulldownButton SceneDropDown { get; private set; } = null!;

    public static void Create(UIControlledApplication application)
    {
        var assemblyPath = typeof(RibbonManager).Assembly.Location;
        application.CreateRibbonTab(TabName);
        var open = (PushButton)application.CreateRibbonPanel(TabName, AddinShell.Feature)
            .AddItem(new PushButtonData("OpenVisualLighting", AddinShell.Feature, assemblyPath, typeof(OpenVisualLightingCommand).FullName));
        RibbonDropdownClick.Route(open, AddinShell.Feature, handle => Host.GetService<AddinShell>().Open(handle),
            Host.GetService<ILogger<AddinShell>>());
        var panel = application.CreateRibbonPanel(TabName, ScenePanelName);

        SceneDropDown = (PulldownButton)panel.AddItem(new PulldownButtonData("SceneDropDown", "Revit") { ToolTip = "Scene shown in the active view" });
        SceneDropDown.AddPushButton(new PushButtonData("RevitScene", "Revit", assemblyPath, typeof(RevitSceneCommand).FullName));
        SceneButtons.Clear();
        for (int i = 0; i < MaxScenes; i++)
        {
            var button = SceneDropDown.AddPushButton(new PushButtonData($"Scene{i}", $"Scene {i + 1}", assemblyPath, $"{typeof(ApplySceneCommand).Namespace}.ApplyScene{i}Command"));
            // A scene button shows only while a scene is registered for its index.
            button.Visible = false;
            SceneButtons.Add(button);
        }
    }

    /// <summary>Registers the designer document's scenes with the scene commands and shows a button for each.</summary>
    public static void ShowScenes(WarpDesignerDocument? designerDoc)
    {
        SceneCommandHelper.Clear();
        var scenes = designerDoc?.SceneDefinitions.Take(MaxScenes).ToList() ?? new List<WarpSceneDefinition>();
        for (int i = 0; i < SceneButtons.Count; i++)
        {
            var button = SceneButtons[i];
            button.Visible = i < scenes.Count;
            if (i >= scenes.Count) continue;
            SceneCommandHelper.RegisterScene(i, scenes[i].Id);
            button.ItemText = scenes[i].Name;
        }
    }
}
