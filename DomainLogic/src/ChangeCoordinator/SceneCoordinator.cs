using DomainData.Project;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Scene;
using DomainLogic.Services;

namespace DomainLogic.ChangeCoordinator;

public class SceneCoordinator : IChangeCoordinator
{
	private readonly SceneController controller;
	public SceneCoordinator(IProjectData data)
	{
		this.controller = new(data);
	}
	public IEntityChange WatchChange(IEntityChange change)
	{
		// Check if anything has changed that could necessitate a scene recalc
		if (HasChange(change))
		{
			change = this.SetActiveScene(change);
			change = controller.UpdateActiveScene(change);

			return change;
		}

		return change;
	}

	/// <summary>
	/// Checks if anything we care about has changed or has been added
	/// </summary>
	/// <param name="change"></param>
	/// <returns></returns>
	private static bool HasChange(IEntityChange change)
	{
		// Only definitions, grids and paths trigger a recompute; other edits leave the scene
		// untouched.
		if (change.ChangeHas<BaseProductDefinition>() || change.ChangeHas<CalcGrid>() || change.ChangeHas<CalcPath>())
		{
			return true;
		}

		return false;
	}

	private IEntityChange SetActiveScene(IEntityChange change)
	{
		// If there is not an active scene, we do not need to recalculate anything
		SceneDefinition? active = controller.GetActiveScene();
		if (active == null)
		{
			return change;
		}

		foreach (CalcGrid newCalcGrid in change.GetAdded().OfType<CalcGrid>())
		{
			// Added grids and paths take the active scene's id and displayed values before the
			// controller updates the scene.
			newCalcGrid.SetActiveScene(active.Id, active.DisplayedValues);
			// Re-tracking makes the scene assignment appear in the change passed on to the
			// controller.
			change.TrackAdded([newCalcGrid]);
		}

		foreach (CalcPath newCalcPath in change.GetAdded().OfType<CalcPath>())
		{
			newCalcPath.SetActiveScene(active.Id, active.DisplayedValues);
			change.TrackAdded([newCalcPath]);
		}

		return change;
	}
}
