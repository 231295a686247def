namespace DomainData.Calc;

/// <summary>
/// Design targets of a calculation grid; each target counts only while its Enabled flag is set.
/// </summary>
public class Criteria
{
    public Criteria() { }

    /// <summary>
    /// A target average; the average target is enabled when the value is above zero.
    /// </summary>
    public Criteria(float average)
    {
        Average = average;
        AverageEnabled = average > 0;
    }

    public float Average { get; set; }
    public float Minimum { get; set; }
    public float Maximum { get; set; }
    public float AveMinRatio { get; set; }
    public float MaxMinRatio { get; set; }

    public bool AverageEnabled { get; set; }
    public bool MinimumEnabled { get; set; }
    public bool MaximumEnabled { get; set; }
    public bool AveMinRatioEnabled { get; set; }
    public bool MaxMinRatioEnabled { get; set; }
}
