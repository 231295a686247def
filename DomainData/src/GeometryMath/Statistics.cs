/*
 * Finds the most frequent value in an array of doubles, treating values within a tolerance of a
 * running group average as equal.
 */
namespace DomainData.GeometryMath;

using System;
using System.Collections.Generic;
using System.Linq;

public static class Statistics
{
    /// <summary>
    /// Holds the running sum and count of one cluster. Average moves as values join, while
    /// FirstValue keeps the smallest member, because values arrive sorted.
    /// </summary>
    private class ModeGroup
    {
        public double Sum { get; private set; }
        public int Count { get; private set; }
        public double FirstValue { get; }

        public double Average => Sum / Count;

        public ModeGroup(double initialValue)
        {
            Sum = initialValue;
            Count = 1;
            FirstValue = initialValue;
        }

        public void Add(double value)
        {
            Sum += value;
            Count++;
        }
    }

    public static double? CalculateMode(double[] values, double tolerance = 1e-9)
    {
        if (values == null || values.Length == 0)
            return null;

        // 1. Sort values for the sliding window logic
        var sorted = values.OrderBy(v => v).ToArray();
        var groups = new List<ModeGroup>();

        foreach (var val in sorted)
        {
            if (groups.Count == 0)
            {
                groups.Add(new ModeGroup(val));
                continue;
            }

            var currentGroup = groups[groups.Count - 1];

            // A value joins the group when it is close to the group's current average, not to its
            // first value. With tolerance 0.5, 1.0 then 1.4 gives an average of 1.2, and 1.8,
            // being 0.6 away, starts a new group.
            if (Math.Abs(currentGroup.Average - val) <= tolerance)
            {
                currentGroup.Add(val);
            }
            else
            {
                groups.Add(new ModeGroup(val));
            }
        }

        // MaxBy keeps the first of tied groups, so ties go to the smallest values. The group's
        // smallest value is returned, not its average.
        var theMode = groups.MaxBy(g => g.Count);
        return theMode?.FirstValue;
    }
}
