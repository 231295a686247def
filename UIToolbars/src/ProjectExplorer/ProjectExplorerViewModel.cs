/*
 * Node types for the explorer tree that WPF binds to, with change notification from Prism's
 * BindableBase. ExplorerInfo holds the shared display state and recursive operations over
 * Children: restoring expansion by name, search filtering and selection. Subclasses add Id-based
 * selection, a navigable view, a material colour, bounds to isolate, and a category whose display
 * and calculation mode are reported to ProjectExplorerModel through CategoryChanged. Parent and
 * ViewModel are set by whoever builds the tree; without them ExpandParents stops early and the
 * commands do nothing. FloorItem is separate plain data with no notification.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Prism.Commands;
using Prism.Mvvm;

using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;

namespace UIToolbars.ProjectExplorer;

public class ExplorerInfo : BindableBase {
	public Guid? Id { get; set; }
	/// <summary>
	/// ExpandParents walks Parent links upward; a null Parent marks the root and ends the walk.
	/// </summary>
	internal ExplorerInfo? Parent { get; set; }

	public virtual bool ShowDisplayToggle { get; set; } = false;

	internal ProjectExplorerModel ViewModel { get; init; }

	public String AutomationID { get; set; } = string.Empty;
	public bool Visible { get => visible; set => SetProperty(ref visible, value); }
	public bool Selected { get => selected; set => SetProperty(ref selected, value); }
	public bool Expanded { get => expanded; set => SetProperty(ref expanded, value); }
	public bool Enabled { get => enabled; set => SetProperty(ref enabled, value); }
	public bool Warning { get => warning; set => SetProperty(ref warning, value); }
	/// <summary>
	/// These two have no change notification of their own, so CalculationLoad raises
	/// HighLoadWarning by hand.
	/// </summary>
	public Visibility HighLoadWarning { get; set; } = Visibility.Collapsed;
	public Visibility ShowBoundsEdit { get; set; } = Visibility.Collapsed;

	public string Name { get; set; } = string.Empty;
	internal bool visible = true;
	internal bool selected = false;
	internal bool warning = false;
	internal bool expanded = false;
	bool enabled = false;

	public List<ExplorerInfo> Children { get; set; } = [];
	/// <summary>
	/// Matches nodes by Name, so every node sharing a listed name expands; it only ever sets
	/// Expanded to true, never collapses.
	/// </summary>
	public void Expand(List<string> expanded) {
		if (!Expanded) {
			if (expanded.Contains(Name))
				Expanded = true;
		}
		foreach (var child in Children)
			child.Expand(expanded);
	}

	/// <summary>
	/// Collects the names of expanded nodes in preorder, including expanded nodes under collapsed
	/// parents, in the form Expand accepts back.
	/// </summary>
	public List<string> GetExpanded() {
		var expanded = new List<string>();
		if (Expanded)
			expanded.Add(Name);
		foreach (var child in Children)
			expanded.AddRange(child.GetExpanded());
		return expanded;
	}

	string? tooltip = null;
	protected virtual string? TooltipDefaultMessage => null;
	/// <summary>
	/// An explicit tooltip wins; otherwise it is Name, a newline and the default message, e.g.
	/// "Level 1\nClick to isolate" for a bounds node; null when neither exists.
	/// </summary>
	public virtual string? Tooltip {
		get => tooltip ?? 
		(TooltipDefaultMessage!=null ? Name + "\n" + TooltipDefaultMessage : null);
		set => tooltip = value;
	}
	public virtual bool Select(Guid? id) {
		if (id == null)
			Selected = false;
		else
			Selected = false;
		// A selected descendant makes this node visible again, so a search filter cannot hide the
		// selected item's ancestors.
		foreach (var child in Children) {
			if (child.Select(id)) {
				if (!visible)
					Visible = true;
			}
		}
		return Selected;
	}
	/// <summary>
	/// Case-insensitive substring match on Name, returning visibility so ancestors can react; an
	/// empty string shows every node and collapses it. For example, searching "wal" over a "Model"
	/// node with a child "Walls": "Model" fails its own match, but the child matches, so "Model"
	/// becomes visible and expanded.
	/// </summary>
	public bool Search(string s) {
		if (string.IsNullOrEmpty(s)){
			Visible = true;
			Expanded = false;
		}
		else if(Name.ToUpper().Contains(s.ToUpper()))
			Visible = true;
		else
			Visible = false;
		// Every child is searched even after an earlier match so that all subtrees update their
		// visibility.
		foreach (var child in Children) {
			if (child.Search(s)) {

				if (!Visible)
					Visible = true;
				if (!string.IsNullOrEmpty(s))
					Expanded = true;
			}
		}
		return Visible;
	}

	public void ExpandParents() {
		var parent = Parent;
		while (parent != null) {
			parent.Expanded = true;
			parent = parent.Parent;
		}
	}

	/// <summary>
	/// Forwards the node's extents command to the model's command; with no ViewModel it does
	/// nothing.
	/// </summary>
	void CallSetExtents() {
		ViewModel?.ExtentsCommand.Execute();
	}
	public DelegateCommand ExtentsCommand { get; private set; }
	public ExplorerInfo() {
		ExtentsCommand = new DelegateCommand(CallSetExtents);
	}
}


public class ExplorerInfoGuid : ExplorerInfo { 
	public ExplorerInfoGuid() :
		base() { }
	/// <summary>
	/// Selected only when id equals this node's Id; a null id clears selection throughout the
	/// subtree.
	/// </summary>
	public override bool Select(Guid? id) {
		if (id == null)
			Selected = false;
		else if (id == Id)
			Selected = true;
		else
			Selected = false;
		foreach (var child in Children) {
			if (child.Select(id)) {
				if (!visible)
					Visible = true;
			}
		}
		return Selected;
	}
}

public class ExplorerInfoMaterial : ExplorerInfoGuid {

	public System.Drawing.Color Color {get; set;}
	public ExplorerInfoMaterial() :
		base() {
	
	}
}

public class ExplorerInfoViews : ExplorerInfo {

	View _view;
	/// <summary>
	/// Tooltip is derived from View, so changing View raises Tooltip.
	/// </summary>
	public View View { get => _view; 
		set {
			_view = value;
			RaisePropertyChanged(nameof(Tooltip));
			} 
		}
	public override string? Tooltip => "Navigate to " + View?.Label;
	public ExplorerInfoViews() :
		base() {
	
	}
}


public class ExplorerInfoCategory : ExplorerInfoGuid {
	public override bool ShowDisplayToggle { get; set; } = true;

	public enum CombinedSetting {
		On,
		Simplified,
		BlockingOnly,
		Hidden,
	}

	/// <summary>
	/// CalculationLoad is formatted with P1, so this threshold reads as 5.0% in the tooltip.
	/// </summary>
	static float loadThreshold = .05f;
	float calculationLoad;
	bool displayed = true;
	/// <summary>
	/// Holds the last non-hidden mode; hiding only clears displayed, so showing the category again
	/// brings this mode back.
	/// </summary>
	CombinedSetting? calcSetting = null;

	public ExplorerInfoCategory(CombinedSetting setting) :
		base() {
		calcSetting = setting;
		CalcModeCommand = new DelegateCommand<string>(OnCalcModeSelected);
	}
	public DelegateCommand<string> CalcModeCommand { get; }
	/// <summary>
	/// The command parameter is parsed as an enum name such as "BlockingOnly"; null or unparsable
	/// strings are ignored.
	/// </summary>
	private void OnCalcModeSelected(string selectedMode) {
		if (selectedMode != null && Enum.TryParse<CombinedSetting>(selectedMode, out var setting)) {
			CalcSetting = setting; 
		}
	}

	/// <summary>
	/// Besides notifying, this reports to the model with the stored mode, which GetSetting maps to
	/// On when it is null.
	/// </summary>
	public bool Displayed {
		get => displayed;
		set {
			SetProperty(ref displayed, value, nameof(Displayed));
			RaisePropertyChanged(nameof(CalcSetting));
			RaisePropertyChanged(nameof(DisplayName));
			if (Id != null) {
				ViewModel?.CategoryChanged((Guid)Id, displayed, GetSetting(calcSetting));
			}
		}
	}

	/// <summary>
	/// Reads CalcSetting, so a category that is not displayed shows "Hidden"; a null setting shows
	/// "Unknown".
	/// </summary>
	public string DisplayName => CalcSetting switch {
		CombinedSetting.On => "Normal",
		CombinedSetting.Simplified => "Simplify",
		CombinedSetting.BlockingOnly => "Blocking Only",
		CombinedSetting.Hidden => "Hidden",
		_ => "Unknown",
	};


	public float CalculationLoad {
		get => calculationLoad;
		set {
			calculationLoad = value;
			if (calculationLoad > loadThreshold)
				HighLoadWarning = Visibility.Visible;
			else
				HighLoadWarning = Visibility.Hidden;

			RaisePropertyChanged(nameof(HighLoadWarning));
			RaisePropertyChanged("LoadString");
		}
	}

	/// <summary>
	/// Display state wins over the setting, e.g. (Simplified, false) gives Hidden; any other
	/// setting gives On.
	/// </summary>
	public static CombinedSetting GetCombined(Category.CalculationSetting setting, bool isDisplayed) {
		if (!isDisplayed) return CombinedSetting.Hidden;
		return setting switch {
			Category.CalculationSetting.Simplified => CombinedSetting.Simplified,
			Category.CalculationSetting.BlockingOnly => CombinedSetting.BlockingOnly,
			_ => CombinedSetting.On
		};
	}

	/// <summary>
	/// Refreshes bindings without calling CategoryChanged; values other than Simplified and
	/// BlockingOnly leave the stored mode as it was.
	/// </summary>
	internal void UpdateCalcSetting(Category.CalculationSetting setting) {
		switch (setting) {
			case Category.CalculationSetting.Simplified:
				calcSetting = CombinedSetting.Simplified;
				break;
			case Category.CalculationSetting.BlockingOnly:
				calcSetting = CombinedSetting.BlockingOnly;
				break;
		}
		RaisePropertyChanged(nameof(CalcSetting));
		RaisePropertyChanged(nameof(DisplayName));
	}

	public CombinedSetting? CalcSetting {
		get => Displayed ? calcSetting : CombinedSetting.Hidden;
		set {
			// Hidden sets displayed to false and keeps calcSetting; any other non-null mode is
			// stored and turns display back on.
			if (value == CombinedSetting.Hidden)
				SetProperty(ref displayed, false, nameof(Displayed));
			else {
				calcSetting = value;
				if (value.HasValue)
					SetProperty(ref displayed, true, nameof(Displayed));
			}
			// A null value is not reported to the model.
			if (Id != null && value.HasValue) {
				switch (value.Value) {
					case CombinedSetting.On:
						ViewModel?.CategoryChanged((Guid) Id, true, Category.CalculationSetting.On);
						break;
					case CombinedSetting.Simplified:
						ViewModel?.CategoryChanged((Guid) Id, true, Category.CalculationSetting.Simplified);
						break;
					case CombinedSetting.BlockingOnly:
						ViewModel?.CategoryChanged((Guid) Id, true, Category.CalculationSetting.BlockingOnly);
						break;
					case CombinedSetting.Hidden:
						ViewModel?.CategoryChanged((Guid) Id, false, Category.CalculationSetting.Hidden);
						break;
				}
			}
			RaisePropertyChanged(nameof(CalcSetting));
			RaisePropertyChanged(nameof(DisplayName));
		}
	}
	private static Category.CalculationSetting GetSetting(CombinedSetting? setting) {
		if (setting != null) {
			switch (setting) {
				case CombinedSetting.On:
					return Category.CalculationSetting.On;
				case CombinedSetting.Simplified:
					return Category.CalculationSetting.Simplified;
				case CombinedSetting.BlockingOnly:
					return Category.CalculationSetting.BlockingOnly;
				case CombinedSetting.Hidden:
					return Category.CalculationSetting.Hidden;
			}
		}
		return Category.CalculationSetting.On;
	}

	/// <summary>
	/// E.g. a load of 0.12 gives "Contains 12.0% of surfaces, may slow down…", and 0.0005 gives
	/// "Minimal calculation time impact".
	/// </summary>
	public override string? Tooltip {
		get {
			if (calculationLoad > loadThreshold)
				return $"Contains {CalculationLoad:P1} of surfaces, may slow down calcs and/or renderings if left on";
			else if (calculationLoad < .001f)
				return "Minimal calculation time impact";
			else
				return $"Contains {CalculationLoad:P1} of surfaces";
		}
	}

	/// <summary>
	/// Updates display state and refreshes bindings without calling CategoryChanged, so the model
	/// is not told of the change.
	/// </summary>
	public void SetDisplayWithoutEvent(bool value) {
		SetProperty(ref displayed, value, nameof(SetDisplayWithoutEvent));
		RaisePropertyChanged(nameof(Displayed));
		RaisePropertyChanged(nameof(CalcSetting));
		RaisePropertyChanged(nameof(DisplayName));
	}
}

public class ExplorerInfoBounds : ExplorerInfo {
	protected override string? TooltipDefaultMessage => "Click to isolate";
	public BoundingBox? Bounds { get; set; }
	public bool IsCurrentCropBox { get; set; }
	public bool DoCrop { get; set; }
	public Guid LevelId { get; set; }
	public ExplorerInfoBounds() :
		base() {
	}
}

/// <summary>
/// Plain data with no change notification; any later edits are not pushed to bindings.
/// </summary>
public class FloorItem {
	public FloorItem(string name) {
		DisplayName = name;
	}
	public string DisplayName { get; set; }
	public BoundingBox? Bounds { get; set; }
	public bool ShowAllFloors { get; set; }
}
