using System.Collections.Generic;
using DomainData.DrawingEntity;
using DomainLogic.WrapperVolume;

namespace DomainLogic.WrapperVolume
{
    /// <summary>
    /// Interface for the wrapper volume service.
    /// </summary>
    internal interface IRegionWrapperService
    {
        /// <summary>
        /// Builds one closed mesh volume enclosing the given regions, shaped by the options.
        /// </summary>
        ClosedVolumeMeshResult BuildWrapper(
            IReadOnlyList<Region> regions,
            WrapperVolumeOptions options);
    }
}
