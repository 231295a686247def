using System.Windows.Input;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// A button on an info bar: its label, the command it runs and its appearance.
/// </summary>
public sealed record InfoBarAction(string Label, ICommand Command, ControlAppearance Appearance);
