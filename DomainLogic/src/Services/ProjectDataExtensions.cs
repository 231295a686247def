using System;
using System.Linq;
using DomainData.Entity.Products;
using DomainData.Project;

namespace DomainLogic.Services {
	/// <summary>
	/// <br /> Provides extension methods for accessing project data related to entity types, such as project settings
	/// and product definitions.
	/// </summary>
	/// <remarks>These extension methods simplify common queries against project data, allowing callers to
	/// retrieve project settings, default values, and product definitions without directly interacting with entity
	/// collections. All methods are intended for internal use within the project's domain logic.</remarks>
	internal static class ProjectDataExtensions {
		/// <summary>
		/// <br /> Determines whether luminaires in the project should display their web profiles.
		/// </summary>
		/// <remarks>The value is derived from the project settings associated with the specified project data. If
		/// no project settings are found or the property is not set, the method defaults to false.</remarks>
		/// <param name="data">The project data instance from which to retrieve the luminaire display settings. Cannot be null.</param>
		/// <returns>true if all luminaires are configured to show webs; otherwise, false.</returns>
		internal static Boolean LuminaireShowWebs(this IProjectData data)
			=> data.GetEntityType<ProjectSettings>().FirstOrDefault()?.LuminaireShowWebs ?? false;

		/// <summary>
		/// <br /> Returns the default light loss factor (LLF) for the specified project data.
		/// </summary>
		/// <param name="data">The project data instance from which to retrieve the default LLF value. Cannot be null.</param>
		/// <returns>The default LLF value as a floating-point number. Returns 1.0 if the project settings are unavailable or do
		/// not specify a default LLF.</returns>
		internal static Single DefaultLLF(this IProjectData data)
			=> data.GetEntityType<ProjectSettings>().FirstOrDefault()?.DefaultLLF ?? 1;

		/// <summary>
		/// Retrieves all product definitions associated with the specified project data.
		/// </summary>
		/// <remarks>This extension method is typically used to access product definitions associated with a
		/// project. The returned array is always non-null.</remarks>
		/// <param name="data">The project data instance from which to retrieve product definitions. Cannot be null.</param>
		/// <returns>An array of <see cref="BaseProductDefinition"/> objects representing the product definitions in the project.
		/// The array will be empty if no product definitions are found.</returns>
		internal static BaseProductDefinition[] GetProductDefinitions(this IProjectData data)
			=> data.GetEntityType<BaseProductDefinition>().ToArray();
	}
}
