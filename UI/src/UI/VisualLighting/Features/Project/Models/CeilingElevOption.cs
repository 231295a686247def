namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>
    /// One entry of the floor or ceiling elevation lists: "Auto", a header ("Floor"/"Ceiling"), a separator,
    /// or an elevation in feet.
    /// </summary>
    public sealed record CeilingElevOption(string Label, double? Value, bool IsHeader = false, bool IsAuto = false)
    {
        public bool IsSeparator { get; init; }
    }
}
