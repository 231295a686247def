/*
 * Checks that the running Revit application can supply what an import needs: a generic model
 * family template, a lighting fixture template and a writable shared parameter file. Each template
 * is resolved through FamilyTemplateLocator.ResolveRequired from the application's family template
 * path and version number, with the plain and metric file names as candidates. Require runs the
 * three checks in that order and discards the resolved paths.
 */
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

namespace Warp.Import;

public static class ImportPrerequisites
    {
        private static readonly string[] GenericModelTemplateNames =
        {
            "Generic Model.rft",
            "Metric Generic Model.rft",
        };

        private static readonly string[] LightingFixtureTemplateNames =
        {
            "Lighting Fixture.rft",
            "Metric Lighting Fixture.rft",
        };

        public static void Require(ILogger logger = null)
        {
            _ = ResolveGenericModelTemplate(logger);
            _ = ResolveLightingFixtureTemplate(logger);
            VisualLightingSharedParameter.RequireWritableSharedParameterFile(logger);
        }

        internal static string ResolveGenericModelTemplate(ILogger logger = null)
        {
            return ResolveTemplate(GenericModelTemplateNames, logger);
        }

        internal static string ResolveLightingFixtureTemplate(ILogger logger = null)
        {
            return ResolveTemplate(LightingFixtureTemplateNames, logger);
        }

        private static string ResolveTemplate(IReadOnlyList<string> candidateFileNames, ILogger logger)
        {
            // Depends on RevitApiContext already holding the application.
            var app = RevitApiContext.Application;
            return FamilyTemplateLocator.ResolveRequired(
                app.FamilyTemplatePath,
                app.VersionNumber,
                candidateFileNames,
                logger);
        }
    }
