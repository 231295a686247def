/*
 * Holds a flat snapshot of a placed ProductInsert for saving: the second constructor takes its id,
 * product definition id, base point and orientation axes.
 */
using DomainData.DrawingEntity;

namespace DomainLogic.Serializers
{
    public class SavedLumInst
    {
        public Guid Id;
        public Guid SymbolGuid;
        public XYZ Basepoint;
        public XYZ OrientationI;
        public XYZ OrientationJ;
        public XYZ OrientationK;
        /// <summary>
        /// This constructor never sets the factor, so saved instances always carry 1.0.
        /// </summary>
        public float LightLossFactor = 1.0f;

        /// <summary>
        /// Leaves the fields at their defaults, so both Guids are empty and LightLossFactor is 1.0.
        /// </summary>
        public SavedLumInst()
        {
        }


        public SavedLumInst(ProductInsert lumInst)
        {
            Id = lumInst.Id;
            SymbolGuid = lumInst.ProductDefinitionId;
            Basepoint = lumInst.Basepoint;
            // The orientation matrix is stored as three separate axis fields, I, J and K.
            OrientationI = lumInst.OrientationMatrix.I;
            OrientationJ = lumInst.OrientationMatrix.J;
            OrientationK = lumInst.OrientationMatrix.K;
        }
    }
}
