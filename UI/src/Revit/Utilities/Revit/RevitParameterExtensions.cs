/*
 * Writes built-in parameters either on elements or through a family manager. Each typed overload
 * forwards to one of two generic helpers, which look up the parameter and apply the value through
 * a lambda. A parameter the element or family lacks is skipped silently. InvalidOperationException
 * or ArgumentException from the write is logged when a logger is given and is not rethrown; any
 * other exception reaches the caller.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;

namespace Revit.Utilities.Revit;

/// <summary>
/// Helpers to safely write parameters by <see cref="BuiltInParameter"/> without throwing when a
/// parameter is read-only or missing, and without re-resolving the built-in parameter.
/// </summary>
public static class RevitParameterExtensions
{
    public static void SetParameter(this Element element, BuiltInParameter parameterId, int value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    public static void SetParameter(this Element element, BuiltInParameter parameterId, double value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    public static void SetParameter(this Element element, BuiltInParameter parameterId, string? value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    public static void SetParameter(this Element element, BuiltInParameter parameterId, bool value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    public static void SetParameter(this Element element, BuiltInParameter parameterId, Color value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    public static void SetParameter(this Element element, BuiltInParameter parameterId, ElementId value, ILogger? logger = null)
        => SetOnElement(element, parameterId, value, (parameter, v) => parameter.Set(v), logger);

    /// <summary>
    /// The family-manager overloads cover int, double, string and bool only; there is no Color or
    /// ElementId variant on this side.
    /// </summary>
    public static void SetParameter(this FamilyManager familyManager, BuiltInParameter parameterId, int value, ILogger? logger = null)
        => SetOnFamily(familyManager, parameterId, value, (manager, parameter, v) => manager.Set(parameter, v), logger);

    public static void SetParameter(this FamilyManager familyManager, BuiltInParameter parameterId, double value, ILogger? logger = null)
        => SetOnFamily(familyManager, parameterId, value, (manager, parameter, v) => manager.Set(parameter, v), logger);

    public static void SetParameter(this FamilyManager familyManager, BuiltInParameter parameterId, string? value, ILogger? logger = null)
        => SetOnFamily(familyManager, parameterId, value, (manager, parameter, v) => manager.Set(parameter, v), logger);

    /// <summary>
    /// Booleans are written through the integer overload, so true becomes 1 and false becomes 0.
    /// </summary>
    public static void SetParameter(this FamilyManager familyManager, BuiltInParameter parameterId, bool value, ILogger? logger = null)
        => SetOnFamily(familyManager, parameterId, value, (manager, parameter, v) => manager.Set(parameter, v ? 1 : 0), logger);

    private static void SetOnElement<T>(Element element, BuiltInParameter parameterId, T value, Action<Parameter, T> apply, ILogger? logger)
    {
        // The lookup is by built-in id, so a localised or renamed parameter name does not matter;
        // null means the element has no such parameter.
        var parameter = element.get_Parameter(parameterId);
        if (parameter == null)
        {
            return;
        }

        // Only the two filtered exception types are swallowed, and the caller gets no signal that
        // the value was not written.
        try
        {
            apply(parameter, value);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            logger?.LogError(ex, "Failed to set element parameter {ParameterId}", parameterId);
        }
    }

    private static void SetOnFamily<T>(FamilyManager familyManager, BuiltInParameter parameterId, T value, Action<FamilyManager, FamilyParameter, T> apply, ILogger? logger)
    {
        // Null here means the family document exposes no family parameter for this built-in id,
        // which is treated the same as a missing element parameter.
        var parameter = familyManager.get_Parameter(parameterId);
        if (parameter == null)
        {
            return;
        }

        try
        {
            apply(familyManager, parameter, value);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            logger?.LogError(ex, "Failed to set family parameter {ParameterId}", parameterId);
        }
    }
}
