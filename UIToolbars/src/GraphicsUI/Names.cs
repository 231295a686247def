namespace GraphicsUI;

/// <summary>Region names the product search navigates in, used as <c>nameof(RegionNames.X)</c>.</summary>
public enum RegionNames
{
    Main,
    ProductRegion,
}

/// <summary>View names the product search navigates to, used as <c>nameof(ViewNames.X)</c>.</summary>
public enum ViewNames
{
    ProductFilterOnly,
    LocalSearchGrid,
}
