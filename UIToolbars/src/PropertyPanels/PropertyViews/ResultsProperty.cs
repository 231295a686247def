/*
 * Displays calculation statistics as text taken from a Result: average, maximum, minimum, and the
 * max/min and average/min ratios. SetPropertyInfo copies the Result's preformatted strings into
 * five fields, or resets them to "--" when there is no Result or it has not been calculated, then
 * binds the view to itself. Each getter substitutes MixedValues while selections differ and
 * MixedValuesEdited is false. Setters only store non-null text locally; nothing is passed back to
 * PropertyInfo.
 */
using System.Windows;
using System.Windows.Controls;
using DomainData.Calc;
using DomainData.DrawingEntity;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for ResultsProperty.xaml
    /// </summary>
    public partial class ResultsProperty : BasePropertyView
    {
        private string average;
        private string maximum;
        private string minimum;
        private string maxMin;
        private string aveMin;
        
        public ResultsProperty()
        {
            InitializeComponent();
            // Dashes are the shown value until a calculated Result arrives.
            average = "--";
            maximum = "--";
            minimum = "--";
            maxMin = "--";
            aveMin = "--";
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
                return;

            // A value that is not a Result becomes null through the as cast and falls into the
            // dash branch.
            var result = PropertyInfo.OriginalValue as Result;
            if (result != null && result.State != DomainData.DrawingEntity.CalcGrid.CalculationState.NotCalculated)
            {
                average = result.AverageString;
                maximum = result.MaximumString;
                minimum = result.MinimumString;
                maxMin = result.MaxMinRatioString;
                aveMin = result.AveMinRatioString;
            }
            else
            {
                // Resetting here keeps figures from an earlier property out of the view when the
                // new Result is missing or uncalculated.
                average = "--";
                maximum = "--";
                minimum = "--";
                maxMin = "--";
                aveMin = "--";
            }

            DataContext = this;
        }

        public string Average
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return average.ToString();
            }
            set
            {
                // A null from the binding is ignored, so the previous text is kept.
                if (value != null)
                {
                    average = value;
                }
            }
        }
        public string Maximum
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return maximum.ToString();
            }
            set
            {
                if (value != null)
                {
                    maximum = value;
                }
            }
        }
        public string Minimum
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return minimum.ToString();
            }
            set
            {
                if (value != null)
                {
                    minimum = value;
                }
            }
        }
        /// <summary>
        /// MaxMin shows the Result's MaxMinRatioString and AveMin its AveMinRatioString. Neither
        /// ratio is computed in this view.
        /// </summary>
        public string MaxMin
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return maxMin.ToString();
            }
            set
            {
                if (value != null)
                {
                    maxMin = value;
                }
            }
        }
        public string AveMin
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return aveMin.ToString();
            }
            set
            {
                if (value != null)
                {
                    aveMin = value;
                }
            }
        }
    }
}
