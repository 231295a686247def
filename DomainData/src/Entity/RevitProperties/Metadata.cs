/*
 * A plain data holder with no behaviour of its own. Every string property starts as an empty
 * string rather than null, and the numeric site values, the file size and the creation Guid start
 * at zero or Guid.Empty until they are set.
 */
namespace DomainData.Entity.RevitProperties;

/// <summary>
/// Project, site and document information taken from the host model.
/// </summary>
public class Metadata : BaseEntity
{
    public string ProjectName { get; set; } = string.Empty;
    public string ProjectNumber { get; set; } = string.Empty;
    public string ProjectAddress { get; set; } = string.Empty;
    public string ProjectAuthor { get; set; } = string.Empty;
    public string ProjectBuildingName { get; set; } = string.Empty;
    public string ProjectOrganizationName { get; set; } = string.Empty;
    public string ProjectOrganizationDescription { get; set; } = string.Empty;
    public string ProjectIssueDate { get; set; } = string.Empty;
    public string ProjectClientName { get; set; } = string.Empty;
    public string ProjectStatus { get; set; } = string.Empty;
    public string SitePlaceName { get; set; } = string.Empty;
    public string SiteWeatherLocationName { get; set; } = string.Empty;
    /// <summary>
    /// The site latitude, longitude, elevation and time zone are plain doubles with no unit or
    /// range check here, so a value of zero cannot be told apart from one that was never set.
    /// </summary>
    public double SiteLatitude { get; set; }
    public double SiteLongitude { get; set; }
    public double SiteElevation { get; set; }
    public double SiteTimeZone { get; set; }
    public string SiteGeoCoordinateSystemId { get; set; } = string.Empty;
    public string DocumentTitle { get; set; } = string.Empty;
    public string DocumentPathName { get; set; } = string.Empty;
    public Guid DocumentCreationGuid { get; set; }
    public string RevitVersion { get; set; } = string.Empty;
    public long FileSize { get; set; }
}
