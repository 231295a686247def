namespace UI.VisualLighting.Services;

/// <summary>Why the account service asks the bridge for the licence again.</summary>
public enum LicenseRefreshReason
{
    /// <summary>First check after the add-in starts; the only reason that accepts the bridge's cached licence.</summary>
    Activation = 0,
    /// <summary>The host window got focus back (automatic reprobe).</summary>
    HostFocusGained = 1,
    /// <summary>A diagnostics reprobe (automatic).</summary>
    Diagnostics = 2,
    UserRequested = 3,
    AfterPurchase = 4,
    ProtectedLaunch = 5,
    ExpiredLicense = 6
}
