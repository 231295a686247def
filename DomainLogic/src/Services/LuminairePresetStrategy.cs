namespace DomainLogic.Services
{
    // ---------------------------------------------------------------------------
    // How the fixture details are arranged within the volume
    // ---------------------------------------------------------------------------
    public enum LuminairePresetStrategy
    {
        /// <summary>
        /// Chooses how fixture details are arranged within the volume.
        /// </summary>
        PoleBased,
        Linear
    }

}
