using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;


namespace DomainLogic.Serializers
{
    /// <summary>
    /// Contains the information in the LumDefinition that us required to save to file or cloud.
    /// This object is used by System.Text.Json library to serailze and deserailize to and from file.
    /// </summary>
    public class SavedLumDef
    {
        public Guid Id { get; set; } // Product ID associated with this luminaire definition.
        public string IESFilepath { get; set; }
        public float LightLossFactor { get; set; }

        /// <summary>
        /// Keeps the path non-null when loading records that omit it.
        /// </summary>
        public SavedLumDef()
        {
            IESFilepath = string.Empty;
        }

        public SavedLumDef(BaseProductDefinition prodDef, IesPhotometricData iesPhotoData, float llf)
        {
            Id = prodDef.Id;
            // Only the source path is saved, so loading needs the file at that path. The path is
            // empty when there is no IES file.
            IESFilepath = iesPhotoData.IesFile?.SourcePath ?? string.Empty;
            // Stored as passed in, not read from the product.
            LightLossFactor = llf;
        }
    }
}
