/*
 * Holds a luminous intensity distribution on a regular spherical grid. RadiometricPrimitive builds
 * horizontal angles over 0 to 360 and vertical angles over 0 to 180, both including the upper
 * limit, from the given step sizes, then sizes an IndexedIntensities table from the two angle
 * counts. IndexedAngles sets angle i to i times the step. SphericalCoordinatesHelpers decides how
 * many angles fit and rejects a step that is not positive, exceeds the extent or does not divide
 * it evenly. Intensities live in one flat float array with the vertical index varying fastest.
 */
using System;

namespace VelsaZo.CalcPrimitives
{
    public class RadiometricPrimitive
    {
        private double _HorizontalAngularExtent;
        private double _VerticalAngularExtent;
        
        private IndexedAngles _HorizontalAngles;
        private IndexedAngles _VerticalAngles;
        private IndexedIntensities _Intensity;

        public RadiometricPrimitive(double HorizontalStepSizeInDegrees, double VerticalStepSizeInDegrees)
        {
            _HorizontalAngularExtent = 360;
            _VerticalAngularExtent = 180;
            // The upper limit is included, so a 90-degree step gives 0, 90, 180, 270, 360, which
            // is 5 angles.
            _HorizontalAngles = new IndexedAngles(HorizontalStepSizeInDegrees, _HorizontalAngularExtent, true);
            _VerticalAngles = new IndexedAngles(VerticalStepSizeInDegrees, _VerticalAngularExtent, true);
            // Sized from the angle counts, so each horizontal and vertical angle pair has exactly
            // one slot.
            _Intensity = new IndexedIntensities(_HorizontalAngles.Length, _VerticalAngles.Length);
        }

        public IndexedAngles HorizontalAngles { get { return _HorizontalAngles; } }
        public IndexedAngles VerticalAngles { get { return _VerticalAngles; } }
        public IndexedIntensities Intensity { get { return _Intensity; } }

    }

    public class IndexedIntensities
    {
        public IndexedIntensities(int NumberHorizontal, int NumberVertical)
        {
            // Zero or negative sizes are rejected here, before any array is allocated.
            if (NumberHorizontal <= 0 || NumberVertical <= 0)
                throw new ArgumentOutOfRangeException("Intensity Indices must be greater than zero");
            _NumberHorizontal = NumberHorizontal;
            _NumberVertical = NumberVertical;
            _Intensity = new float[_NumberHorizontal * _NumberVertical];
        }

        public int NumberHorizontal { get { return _NumberHorizontal; } }
        public int NumberVertical { get { return _NumberVertical; } }
        public int Length { get { return _NumberHorizontal * _NumberVertical; } }

        /// <summary>
        /// Calls no bounds check, unlike GetIntensity, so only the flat array's own bounds apply;
        /// e.g. with 5 vertical angles, (0, 6) maps to slot 6, the same slot as (1, 1).
        /// </summary>
        public float this[int HorzIndex, int VertIndex]
        {
            get { return _Intensity[CalcIndex(HorzIndex, VertIndex)]; }
            set { _Intensity[CalcIndex(HorzIndex, VertIndex)] = value; }
        }

        public float GetIntensity(int HorizontalIndexZeroBased, int VerticalIndexZeroBased)
        {
            ValidateIndicesAreInBounds(HorizontalIndexZeroBased, VerticalIndexZeroBased);
            return _Intensity[CalcIndex(HorizontalIndexZeroBased, VerticalIndexZeroBased)];
        }

        public void SetIntensity(int HorizontalIndexZeroBased, int VerticalIndexZeroBased, float IntensityValue)
        {
            ValidateIndicesAreInBounds(HorizontalIndexZeroBased, VerticalIndexZeroBased);
            _Intensity[CalcIndex(HorizontalIndexZeroBased, VerticalIndexZeroBased)] = IntensityValue;
        }

        /// <summary>
        /// Four bytes per float, copied raw by Buffer.BlockCopy in the machine's byte order and
        /// laid out like the flat array.
        /// </summary>
        public byte[] GetMarshalledIntensityArray()
        {
            byte[] byteIntensities = new byte[_Intensity.Length * 4];
            Buffer.BlockCopy(_Intensity, 0, byteIntensities, 0, byteIntensities.Length);    
            return byteIntensities;
        }

        /// <summary>
        /// Returns the live array, so writes through it change this table.
        /// </summary>
        public float[] GetIntensityArray()
        {
            return _Intensity;
        }

        //The lower bounds are placeholders in case indices become one based, or other systems become zero based.
        public int HorizontalLowerBound { get { return 0; } }
        public int HorizontalUpperBound { get { return _NumberHorizontal - 1; } }
        public int VerticalLowerBound { get { return 0; } }
        public int VerticalUpperBound { get { return _NumberVertical - 1; } }



        int _NumberHorizontal;
        int _NumberVertical;
        float[] _Intensity;

        /// <summary>
        /// Horizontal-major layout: with 721 vertical angles, (2, 10) maps to 10 + 2 * 721 = 1452.
        /// </summary>
        private int CalcIndex(int HorizontalIndexZeroBased, int VerticalIndexZeroBased)
        {
            return VerticalIndexZeroBased + HorizontalIndexZeroBased * _NumberVertical;
        }

        /// <summary>
        /// Both upper bounds are exclusive, matching the zero-based UpperBound getters.
        /// </summary>
        private void ValidateIndicesAreInBounds(int HorizontalIndexZeroBased, int VerticalIndexZeroBased)
        {
            if (HorizontalIndexZeroBased < 0 || HorizontalIndexZeroBased >= _NumberHorizontal)
            {
                throw new ArgumentOutOfRangeException("Horizontal Index is out of bounds");
            }
            if (VerticalIndexZeroBased < 0 || VerticalIndexZeroBased >= _NumberVertical)
            {
                throw new ArgumentOutOfRangeException("Vertical Index is out of bounds");
            }
        }


    }

    public class IndexedAngles
    {
        public IndexedAngles(double AngularStepSizeInDegrees, double UpperAngleLimitInDegrees, bool IncludeUpperLimit)
        {

            _StepSize = AngularStepSizeInDegrees;
            _UpperLimit = UpperAngleLimitInDegrees;
            _IncludeUpperLimit = IncludeUpperLimit;
            // The string is passed as the argument name in any exception the helper throws.
            _NumberAngles = SphericalCoordinatesHelpers.CalcNumberOfAngularSteps(_StepSize, _UpperLimit, _IncludeUpperLimit, "IndexedAngles");
                        
            _Angle = new float[_NumberAngles];
            FillAngles();
        }

        private void FillAngles()
        {
            for(int i = 0; i < _Angle.Length; i++)
            {
                // Computed from the index in double and then narrowed to float, so rounding does
                // not build up from one angle to the next.
                _Angle[i] = (float)(i * _StepSize);
            }
        }

        public int NumberAngles { get { return _NumberAngles; } }
        public int Length { get { return _NumberAngles; } }
        public float this[int AngleIndex]
        {
            get { return _Angle[AngleIndex]; }
            // The setter writes directly, so a caller can break the i * step pattern; nothing here
            // checks the order.
            set { _Angle[AngleIndex] = value;   }
        }

        //The lower bounds are placeholders in case indices become one based, or other systems become zero based.
        public int LowerBound { get { return 0; } }
        public int UpperBound { get { return _NumberAngles - 1; } }

        /// <summary>
        /// Returns the live array, not a copy.
        /// </summary>
        public float[] GetMarshalledAngleArray()
        {
            return _Angle;
        }

        private int _NumberAngles;
        private double _StepSize;
        private double _UpperLimit;
        private bool _IncludeUpperLimit;

        private float[] _Angle;
    }

    internal class SphericalCoordinatesHelpers
    {
        const double _IntegralRemainderTolerance = 0.00001d;
        /// <summary>
        /// Counts the angles from 0 up to the extent; e.g. step 0.25 and extent 180 give 720 steps,
        /// plus 1 for the included limit, so 721.
        /// </summary>
        internal static int CalcNumberOfAngularSteps(double StepSizeInDegrees, double AngularExtentInDegrees, bool IncludeUpperAngle, string ArgumentName)
        {
            //if StepSize == AngularExtent, we have to handle it special, the division will return one, so need a one off.
            if (StepSizeInDegrees == AngularExtentInDegrees)
            {
                // Gives the same counts as the general path for equal values: quotient 1, plus one
                // when the limit is included.
                if (!IncludeUpperAngle)
                    return 1;
                return 2;
            }


            if (StepSizeInDegrees <= 0d)
                throw new ArgumentOutOfRangeException(ArgumentName ?? ""
                    , $"StepSizeInDegrees must be greater than zero. Values: [{StepSizeInDegrees}]");
            if (StepSizeInDegrees > AngularExtentInDegrees)
                throw new ArgumentOutOfRangeException(ArgumentName ?? ""
                    , $"StepSizeInDegrees can not be greater than AngularExtentInDegrees. Values: [{StepSizeInDegrees}], [{AngularExtentInDegrees}]");

            
            // Truncates the quotient; e.g. 360 / 7 = 51.43 truncates to 51, and the 0.43 left over
            // fails the check below.
            int numberAngles = (int)Math.Truncate(AngularExtentInDegrees / StepSizeInDegrees);
            // The tolerance lets a quotient sit a tiny floating-point amount above an integer;
            // only the excess over the truncated value is measured.
            if (Math.Abs(AngularExtentInDegrees / StepSizeInDegrees - numberAngles) > _IntegralRemainderTolerance)
                throw new ArgumentException($"StepSizeInDegrees must divide integrally into AngularExtentInDegrees. Values: [{StepSizeInDegrees}], [{AngularExtentInDegrees}]"
                    , ArgumentName ?? "");

            if (IncludeUpperAngle) numberAngles++;

            return numberAngles;
        }
    }
}
