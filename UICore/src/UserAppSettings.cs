using System.Collections.ObjectModel;
using DomainData.Project;
using UICore.Events;

namespace UICore;

/// <summary>
/// The designer's per-user settings: window layout, theme, defaults for new projects, search
/// history and folders. The application saves and loads it as JSON (System.Text.Json), so every
/// stored value is a public read/write property.
/// </summary>
public partial class UserAppSettings
{
    /// <summary>Entries kept in the search and recent product histories.</summary>
    private const int HistoryLength = 10;

    public bool ThemeIsDark { get; set; }

    public int WindowWidth { get; set; } = 1600;
    public int WindowHeight { get; set; } = 900;
    public int WindowTop { get; set; }
    public int WindowLeft { get; set; }
    public bool WindowMaximized { get; set; }

    public double LeftPanelWidth { get; set; } = 300;
    public double RightPanelWidth { get; set; } = 300;

    /// <summary>Light loss factor given to new projects.</summary>
    public float DefaultLLF { get; set; } = 1;

    /// <summary>Decimal places shown on calculation grids of new projects.</summary>
    public int DefaultGridDecimals { get; set; } = 1;

    public bool TrackpadInput { get; set; }
    public bool ShowLuminaireLabels { get; set; }
    public float RenderGamma { get; set; } = 1.2f;
    public MiniMapSettings MiniMap { get; set; } = new();

    public bool HasSeenTutorial { get; set; }

    /// <summary>When the feedback prompt was last shown or answered.</summary>
    public DateTime LastFeedbackNag { get; set; }

    /// <summary>Local photometry folders with the time each was last used.</summary>
    public Dictionary<string, DateTime> LocalIesFolders { get; set; } = new();

    /// <summary>The last photometric file opened from disk.</summary>
    public string LastIesFolder { get; set; } = string.Empty;

    /// <summary>The last file path used by each command, by command name.</summary>
    public Dictionary<string, string> CmdFilePaths { get; set; } = new();

    /// <summary>Searches, newest first.</summary>
    public List<string> SearchHistory { get; set; } = new();

    /// <summary>Catalog numbers of products added, newest first.</summary>
    public List<string> RecentProducts { get; set; } = new();

    /// <summary>Colors pinned in the color picker, as hex strings.</summary>
    public ObservableCollection<string> FavoriteColors { get; set; } = new();

    public void AddSearchHistory(string term) => AddToHistory(SearchHistory, term);

    public void AddRecentProduct(string catalog) => AddToHistory(RecentProducts, catalog);

    /// <summary>
    /// Puts the entry first, dropping an earlier copy that differs only in case and the oldest
    /// entries beyond the history length. Blank entries are not kept.
    /// </summary>
    private static void AddToHistory(List<string> history, string entry)
    {
        if (string.IsNullOrWhiteSpace(entry)) return;
        entry = entry.Trim();
        history.RemoveAll(x => string.Equals(x, entry, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, entry);
        if (history.Count > HistoryLength)
            history.RemoveRange(HistoryLength, history.Count - HistoryLength);
    }

    /// <summary>Project settings for a new project, taken from the user's defaults.</summary>
    public ProjectSettings GetProjectSettings()
    {
        return new ProjectSettings
        {
            DefaultLLF = DefaultLLF,
            GridDecimalPlaces = DefaultGridDecimals,
            LuminaireLabels = ShowLuminaireLabels,
        };
    }

    /// <summary>The drawing background as RGB bytes for the dark or the light theme.</summary>
    public static byte[] GetBackgroundColor(bool dark) => dark ? new byte[] { 32, 32, 32 } : new byte[] { 245, 245, 245 };
}
