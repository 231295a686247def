using DomainLogic.Services;

namespace UICore;

public partial class UserAppSettings
{
    /// <summary>The user's key bindings, merged with the command defaults at start-up.</summary>
    public List<HotKey> HotKeys { get; set; } = new();
}
