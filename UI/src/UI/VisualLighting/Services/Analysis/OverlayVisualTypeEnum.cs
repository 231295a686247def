namespace UI.VisualLighting.Services.Analysis;

/// <summary>How calculation results are drawn over the view: as value points or as a heat map.</summary>
public enum OverlayVisualTypeEnum
{
    Points = 0,
    HeatMap = 1
}
