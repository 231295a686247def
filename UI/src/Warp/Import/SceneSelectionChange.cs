namespace Warp.Import
{
    /// <summary>
    /// Classification of how a selection change affects the results shown for analyzed views.
    /// </summary>
    /// <param name="FilterChanges">
    /// How many analyzed views' filter applicability changed (0 when none did).
    /// </param>
    /// <param name="RedrawsResults">
    /// True when the displayed results must be redrawn.
    /// </param>
    /// <param name="Signature">The exact selection signature classified by this change.</param>
    public readonly record struct SceneSelectionChange(
        int FilterChanges,
        bool RedrawsResults,
        string Signature)
    {
        /// <summary>Reported when the filter applicability of analyzed views did not change.</summary>
        public static SceneSelectionChange None => default;

        /// <summary>True when anything about an analyzed view's result presentation changed.</summary>
        public bool ChangesView => FilterChanges > 0 || RedrawsResults;
    }
}
