/*
 * Holds two read-only engine model flags; ReadModelState sets each one true when its 32-bit value
 * in the model-state region is nonzero.
 */
namespace WarpBridge.Engine
{
    internal class MMFModelState
    {
        public bool ModelInitialized { get; }
        public bool ModelPreprocessed { get; }

        public MMFModelState(bool modelInitialized, bool modelPreprocessed)
        {
            ModelInitialized = modelInitialized;
            ModelPreprocessed = modelPreprocessed;
        }
        /// <summary>
        /// Both flags false; ReadModelState returns this when the service is disposed or not ready,
        /// or when the read fails.
        /// </summary>
        public MMFModelState()
        {
            ModelInitialized = false;
            ModelPreprocessed = false;
        }
    }
}
