/*
 * Presents a ProductInsert that WrapperFactory found not to be a Revit placeholder. It adds three
 * action commands and read-write pass-throughs for the product, position, angles and display
 * flags. GetEntity returns the same insert without any regeneration, so edits apply directly to
 * it. Display names and categories group the properties as Actions, Product Location, Display and
 * DEBUG.
 */
using DomainLogic.DesignCommands.Properties;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using System;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    [System.ComponentModel.DisplayName("Product Location")]
    internal class LuminaireWrapper : IEntityWrap
    {
        /// <summary>
        /// The parameter holds a ProductInsert despite its name. Only the reference is stored, so
        /// setters change the caller's insert.
        /// </summary>
        public LuminaireWrapper(ProductInsert arrangement)
        {
            insert = arrangement;
        }

        public IEntity GetEntity(IProjectData data)
        {
            return insert;
        }

        /// <summary>
        /// Command descriptors for orienting, aiming and moving to the ceiling, each identified by
        /// its CommandId.
        /// </summary>
        [System.ComponentModel.DisplayName("Orient")]
        [System.ComponentModel.Category("Actions")]
        public CommandProperty Orient { get; } = new CommandProperty() { CommandId = "liveorient", Text = "Orient", Tooltip = "Rotate luminaire", IconKey = "Icon_rotate" };

        [System.ComponentModel.DisplayName("Aim")]
        [System.ComponentModel.Category("Actions")]
        public CommandProperty AimCommand { get; } = new CommandProperty() { CommandId = "aim", Text = "Aim", Tooltip = "Aim luminaire", IconKey = "Icon_aim" };

        [System.ComponentModel.DisplayName("Ceiling")]
        [System.ComponentModel.Category("Actions")]
        public CommandProperty CeilingCommand { get; } = new CommandProperty() { CommandId = "suspendtoceiling", Text = "Auto Ceiling", Tooltip = "Auto move height based on ceiling", IconKey = "Icon_findceiling" };

        [System.ComponentModel.DisplayName("Product")]
        [System.ComponentModel.Category("Product Location")]
        public Guid ProductDefinitionId { get => insert.ProductDefinitionId; set => insert.ProductDefinitionId = value; }

        /// <summary>
        /// Basepoint has a setter, so PropertyContainer coordinate edits write the changed point
        /// back to the insert.
        /// </summary>
        [System.ComponentModel.Category("Product Location")]        
        public XYZ Basepoint { get => insert.Basepoint; set => insert.Basepoint = value; }

        [System.ComponentModel.Category("Product Location")]
        [System.ComponentModel.Description("Degree")]
        public double Orientation { get => insert.Orientation; set => insert.Orientation = value; }

        [System.ComponentModel.Category("Product Location")]
        [System.ComponentModel.Description("Degree")]
        public double Tilt { get => insert.Tilt; set => insert.Tilt = value; }

        [System.ComponentModel.Category("Product Location")]
        [System.ComponentModel.Description("Degree")]
        public double Roll { get => insert.Roll; set => insert.Roll = value; }

        /// <summary>
        /// Shown as Label, this flag maps to ShowTag.
        /// </summary>
        [System.ComponentModel.DisplayName("Label")]
        [System.ComponentModel.Category("Display")]
        public bool ShowTag { 
            get => insert.ShowTag; 
            set
            {
                insert.ShowTag = value;
            }
        }

        /// <summary>
        /// Shown as Distribution, this flag maps to ShowPhotometricWeb.
        /// </summary>
        [System.ComponentModel.DisplayName("Distribution")]
        [System.ComponentModel.Category("Display")]
        public bool Distribution { 
            get => insert.ShowPhotometricWeb;
            set
            {
                insert.ShowPhotometricWeb = value;
            }
        }

        /// <summary>
        /// Setting this flag does not change which wrapper is in use, because WrapperFactory reads
        /// it only when it builds a wrapper.
        /// </summary>
        [System.ComponentModel.Category("DEBUG")]
        public bool IsRevitPlaceholder
        {
            get => insert.IsRevitPlaceholder;
            set => insert.IsRevitPlaceholder = value;
        }

        private readonly ProductInsert insert;   
    }
}
