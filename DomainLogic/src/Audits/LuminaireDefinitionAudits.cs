/*
 * Checks each luminaire in the active scene schedule whose value is above zero and records
 * warnings and advisories with quick fixes. It looks for missing calculable IES data, more than
 * one Revit placeholder, repeated labels, and IES luminous blocks noticeably larger than the
 * symbol. Size is compared per axis through Ratio against the symbol's bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;

using DomainLogic.Services;

namespace DomainLogic.Audits;

internal class LuminaireDefinitionAudits : BaseAuditLogic
{
    public LuminaireDefinitionAudits(IProjectData data) : base(data)
    {
    }

    public override string AuditName => "Luminaires";
    public override string AuditDescription => "Audits the luminaire definitions for errors and warnings.";

    public override void ExecuteAudit()
    {
        // Results are rebuilt on each run, so repeated calls do not pile up old entries.
        AuditResults.Clear();
        var productService = new ProductSchedule(_projectData);

        var scheduleItems = productService.GetActiveSceneSchedule();
        List<string> labels = [];
        foreach (var product in scheduleItems)
        {
            var luminaire = product.Key;
            // Entries whose value is zero or below are skipped entirely, including for the
            // duplicate-label check.
            if (product.Value > 0)
            {
                // Only IES data with CanCalculate set is kept, so IES data that cannot calculate
                // raises the missing-photometry warning just as absent data does.
                List<IesPhotometricData> iesPhotometrics = luminaire.GetProperties<IesPhotometricData>().Where(p => p.CanCalculate).ToList();
                List<RevitPhotometricData> revitPhotometric = luminaire.GetProperties<RevitPhotometricData>().ToList();

                if (iesPhotometrics.Count == 0)
                {
                    AuditResults.Add(new AuditResult(this.AuditName, "Luminaire is missing ies photometry", AuditSeverity.Warning, luminaire.Id,
                        new QuickFix("Select photometric file", QuickFix.ActionTypes.RevitPhotometricFileSelect)));
                }

                if (revitPhotometric.Count > 1)
                {
                    AuditResults.Add(new AuditResult(this.AuditName, "Luminaire has multiple placeholders", AuditSeverity.Warning, luminaire.Id,
                        new QuickFix("Open symbol designer", QuickFix.ActionTypes.EditSymbol)));
                }

                // The first luminaire with a label is recorded and each later one gets its own
                // warning, so three luminaires sharing a label yield two warnings.
                if (labels.Contains(luminaire.Label))
                {
                    AuditResults.Add(new AuditResult(this.AuditName, "Duplicate luminaire label", AuditSeverity.Warning, luminaire.Id));
                }
                else
                {
                    labels.Add(luminaire.Label);
                }

                foreach (var ies in iesPhotometrics)
                {
                    if (ies is not null)
                    {
                        float maxScaleFactor = 1.10f;
                        BoundingBox modelBounds = luminaire.Symbol.BoundingBox();
                        // The IES transform is applied to a duplicate, so ies itself is not
                        // transformed before it is measured.
                        var ptScalledBlock = ies.Duplicate() as IesPhotometricData;
                        ptScalledBlock.LuminousBlock.ApplyTransform(ies.Transform);
                        BoundingBox scaledLuminousBounds = ptScalledBlock.LuminousBlock.BoundingBox();

                        double ratioX = Ratio(modelBounds.Width, scaledLuminousBounds.Width);
                        double ratioY = Ratio(modelBounds.Length, scaledLuminousBounds.Length);

                        // Example: a symbol width of 0.6 and a luminous width of 0.7 give a ratio
                        // of about 1.17, which exceeds 1.10 and adds one advisory for that IES
                        // entry.
                        if (ratioX > maxScaleFactor || ratioY > maxScaleFactor)
                        {
                            AuditResults.Add(new AuditResult(this.AuditName, "Photometric dimensions larger than symbol for type " + luminaire.Label,
                                AuditSeverity.Advisory, luminaire.Id, new QuickFix("Open symbol designer", QuickFix.ActionTypes.EditSymbol)));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns photometric size over model size, so a zero dimension never raises the advisory:
    /// both zero gives 0 and one zero gives 1.0, and neither exceeds 1.10.
    /// </summary>
    private static double Ratio(double model, double photometric)
    {
        if (model == 0 && photometric == 0)
        {
            return 0;
        }

        if (model == 0 || photometric == 0)
        {
            return 1.0;
        }

        return photometric / model;
    }
}
