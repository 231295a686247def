/*
 * Holds the initialized and preprocessed model flags; the parameterless constructor leaves both
 * false, which serves as the fallback result.
 */
namespace WarpBridge.Engine;

internal class MMFModelState
{
    public bool ModelInitialized { get; }
    public bool ModelPreprocessed { get; }

    public MMFModelState(bool modelInitialized, bool modelPreprocessed)
    {
        ModelInitialized = modelInitialized;
        ModelPreprocessed = modelPreprocessed;
    }

    public MMFModelState()
    {
    }
}
