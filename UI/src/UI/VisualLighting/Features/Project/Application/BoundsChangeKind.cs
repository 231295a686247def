namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>A change the bounds composer leaves for the page to apply on the UI thread.</summary>
    public enum BoundsChangeKind
    {
        /// <summary>Exchange the contents of the two bottom-elevation lists.</summary>
        SwapMinZ = 0,

        /// <summary>Exchange the contents of the two top-elevation lists.</summary>
        SwapMaxZ = 1,

        /// <summary>Rebuild the rooms of the bounds.</summary>
        RefreshBoundsRooms = 2,

        /// <summary>Rebuild the levels of the bounds.</summary>
        RefreshBoundsLevels = 3
    }
}
