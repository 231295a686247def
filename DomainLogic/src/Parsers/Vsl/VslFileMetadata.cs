/*
 * Holds program and project details read from a VSL header and decides whether the file version
 * can be handled.
 */
namespace DomainLogic.Parsers.Vsl;

public sealed class VslFileMetadata
{
	public static readonly System.Version MaxSupportedFileVersion = new("1.1.0");

	public string? ProgramName { get; init; }
	public string? ProgramVersion { get; init; }
	public string? FileVersion { get; init; }
	public string? ExeVersion { get; init; }

	public string? ProjectTitle { get; init; }
	public string? ProjectDescription { get; init; }
	public string? ProjectCompany { get; init; }
	public string? ProjectDesigner { get; init; }
	public string? ProjectNumber { get; init; }
	public string? ProjectKeywords { get; init; }

	public System.Version? ParsedFileVersion =>
		System.Version.TryParse(FileVersion, out System.Version? v) ? v : null;

	/// <summary>
	/// A missing or unparseable FileVersion counts as supported. "1.1" parses with an undefined
	/// build part, which compares below 1.1.0, so it is supported. "1.2.0" is not.
	/// </summary>
	public bool IsSupported => ParsedFileVersion is null || ParsedFileVersion <= MaxSupportedFileVersion;
}
