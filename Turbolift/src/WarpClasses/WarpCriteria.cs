using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Pass criteria for a grid. Each threshold has its own Enabled flag, so a value of zero is
    /// only meaningful when its matching flag is set. Field numbers 1 to 5 hold the values and 6 to
    /// 10 hold the flags.
    /// </summary>
    [ProtoContract]
    public class WarpCriteria
    {
        /// <summary>
        /// Gets or sets the average value of the data set.
        /// </summary>
        [ProtoMember(1)] public float Average { get; set; }

        /// <summary>
        /// Gets or sets the minimum value.
        /// </summary>
        [ProtoMember(2)] public float Minimum { get; set; }

        /// <summary>
        /// Gets or sets the maximum value of the data set.
        /// </summary>
        [ProtoMember(3)] public float Maximum { get; set; }

        /// <summary>
        /// Gets or sets the ratio of the average to the minimum value.
        /// </summary>
        [ProtoMember(4)] public float AveMinRatio { get; set; }

        /// <summary>
        /// Gets or sets the ratio of the maximum-to-minimum values, typically used for compliance checks.
        /// </summary>
        [ProtoMember(5)] public float MaxMinRatio { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the average setting is enabled.
        /// </summary>
        [ProtoMember(6)] public bool AverageEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the minimum enabled is
        /// enabled.
        /// </summary>
        [ProtoMember(7)] public bool MinimumEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the maximum threshold is
        /// enabled.
        /// </summary>
        [ProtoMember(8)] public bool MaximumEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the average/minimum ratio is
        /// enabled.
        /// </summary>
        [ProtoMember(9)] public bool AveMinRatioEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the max/min ratio is
        /// enabled.
        /// </summary>
        [ProtoMember(10)] public bool MaxMinRatioEnabled { get; set; }
    }
}
