/*
 * Scans every material and override material in the project and adds a warning with an edit quick
 * fix for suspicious values. Materials whose names contain 'unassigned' and that still have a
 * reflectance near 0.5 and the exact colour values checked below are reported as unassigned. Any
 * material with both reflectance and transmittance near zero, or with reflectance above 0.99, is
 * reported as unrealistic.
 */
using System.Collections.Generic;

using DomainData.Entity;
using DomainData.Entity.Audit;
using DomainData.Project;
using DomainData.GeometryMath;

namespace DomainLogic.Audits;

internal class MaterialDefinitionAudit : BaseAuditLogic
{
    public override string AuditName => "Materials";

    public override string AuditDescription => "Check for unassigned materials";

    public MaterialDefinitionAudit(IProjectData data) : base(data) { }

    public override void ExecuteAudit()
    {
        AuditResults.Clear();
        var materials = _projectData.GetEntityType<DomainData.Entity.RevitProperties.Material>();
        var overrideMaterials = _projectData.GetEntityType<DomainData.Entity.OverrideMaterial>();

        // Both sets are merged through IMaterial, so each check below runs once per material of
        // either kind.
        List<IMaterial> allMaterials = [];
        allMaterials.AddRange(materials);
        allMaterials.AddRange(overrideMaterials);

        foreach (var material in allMaterials)
        {
            // The name match ignores case. Changing the reflectance or colour away from the
            // checked values removes this warning even if the name stays.
            if (material.Name.Contains("unassigned", System.StringComparison.OrdinalIgnoreCase))
            {
                if (FloatMath.NearlyEqual(material.VisualReflectance.Reflectance, 0.5f))
                {
                    // check if same color. or unset color and still showing up
                    if (material.Color.B == 225 && material.Color.R == 225 && material.Color.G == 0)
                    {
                        AuditResults.Add(new AuditResult(this.AuditName,
                                        $"Material '{material.Name}' created for surfaces with no assignment from Revit. Edit material to hide warning.",
                                        AuditSeverity.Warning, material.Id, new QuickFix("Edit Material", QuickFix.ActionTypes.EditMaterial)));
                    }
                }
            }

            // Both values must be under 0.01, so a dark but transmissive material, such as
            // reflectance 0 with transmittance 0.8, is not flagged.
            if (material.VisualReflectance.Reflectance < 0.01 && material.VisualReflectance.Transmittance < 0.01)
            {
                // Low reflectance warning
                AuditResults.Add(new AuditResult(this.AuditName,
            $"Material '{material.Name}' has very low reflectance ({material.VisualReflectance.Reflectance:P0}). Edit material to realistic value.",
                            AuditSeverity.Warning, material.Id,
                            new QuickFix("Edit Material", QuickFix.ActionTypes.EditMaterial)));
            }

            // Only reflectance is tested here, so transmittance has no effect on the high-value
            // warning.
            if (material.VisualReflectance.Reflectance > 0.99)
            {
                AuditResults.Add(new AuditResult(this.AuditName,
                    $"Material '{material.Name}' has very high reflectance ({material.VisualReflectance.Reflectance:P0}). Edit material to realistic value.",
                        AuditSeverity.Warning, material.Id,
                        new QuickFix("Edit Material", QuickFix.ActionTypes.EditMaterial)));
            }
        }
    }
}
