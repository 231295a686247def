/*
 * Pairs a description with the kind of corrective action attached to an AuditResult. ActionTypes
 * lists those kinds, with None as the default value.
 */
namespace DomainData.Entity.Audit
{
    public class QuickFix
    {
        public QuickFix(string description, ActionTypes action)
        {
            Description = description;
            Action = action;
        }

        public string Description { get; set; }
        public ActionTypes Action { get; set; }


        public enum ActionTypes
        {
            None,
            EditSymbol,
            AddPhotometry,
            Remove,
            EditMaterial,
            EditDefinition,
            RemoveProducts,
            ReplaceProducts,
            SetProductPositionToMounting,
            ShowMaterials,
            RevitPhotometricFileSelect,
            FixOverlapping
        }
    }
}
