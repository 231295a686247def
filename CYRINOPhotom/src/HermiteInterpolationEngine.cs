/*
 * Resamples photometric intensities onto the target vertical and horizontal angles of a
 * RadiometricPrimitive, using a four-point cubic spline. The constructor first checks that the
 * source data covers the full sphere: vertical 0 to 180, and horizontal 0 to 360 unless there is a
 * single plane. AddPadding then builds angle and intensity grids with one extra sample at each
 * end, so every interval has a neighbour on both sides. InterpolateData reads those grids, so it
 * must run after AddPadding. Results below zero are clamped to zero before they are stored through
 * SetIntensity.
 */
using System;
using System.Linq;

namespace CYRINO.Photom
{
  using VelsaZo.CalcPrimitives;

  /// <summary>
  /// HermiteInterpolationEngine class holds the interpolation function,
  /// the resulting interpolated angles and intensities, 
  /// and the padded angles and padded intensities arrays
  /// </summary>
  public class HermiteInterpolationEngine
  {
    /// <summary>
    /// These hold the primitive's own target angle sets, exposed through Thetas and Psis; the
    /// interpolation loops run over them.
    /// </summary>
    IndexedAngles targetVertAngles;
    IndexedAngles targetHorizAngles;

    /// <summary>
    /// These start empty and are replaced by AddPadding. Each padded axis has the source angles at
    /// indices 1..n, plus one extrapolated angle before and one after.
    /// </summary>
    private float[] paddedVertAngles = new float[0];
    private float[] paddedHorizAngles = new float[0];
    /// <summary>
    /// Indexed [horizontal, vertical] in padded coordinates. With a single horizontal plane the
    /// first dimension is 1 and holds no horizontal padding.
    /// </summary>
    private float[,] paddedIntensities = new float[0, 0];

    public HermiteInterpolationEngine(GenericPhotoData photoData, RadiometricPrimitive radiometricPrimitive)
    {
      // Requires vertical angles from 0 to 180 and horizontal angles from 0, ending at 360 when
      // there is more than one plane. The padding and wraparound rules in AddPadding depend on
      // these bounds.
      if (photoData.VertAngles.First() != 0.0f || photoData.VertAngles.Last() != 180.0f || photoData.HorizAngles.First() != 0.0f || (photoData.NumHorizAngles > 1 && photoData.HorizAngles.Last() != 360.0f))
      {
        throw new InvalidPhotometryDataException("Full sphere data must exist before interpolating");
      }

      targetVertAngles = radiometricPrimitive.VerticalAngles;
      targetHorizAngles = radiometricPrimitive.HorizontalAngles;

      // Padding must come first, because InterpolateData reads only the padded arrays.
      this.AddPadding(photoData);
      this.InterpolateData(radiometricPrimitive);
    }

    public IndexedAngles Thetas { get { return targetVertAngles; } }
    public IndexedAngles Psis { get { return targetHorizAngles; } }
    public float[] PaddedVertAngles { get { return paddedVertAngles; } }
    public float[] PaddedHorizAngles { get { return paddedHorizAngles; } }
    public float[,] PaddedIntensities { get { return paddedIntensities; } }

    /// <summary>
    /// Interpolates the padded data and stores it in the intensities of the radiometric primitive.
    /// </summary>
    /// <param name="radiometricPrimitive">The radiometric primitive.</param>
    public void InterpolateData(RadiometricPrimitive radiometricPrimitive)
    {
      if (this.paddedVertAngles == null || this.paddedHorizAngles == null || this.paddedIntensities == null)
      {
        return;
      }

      // One buffer is reused for every interpolation. It holds samples lID-1 through lID+2, the
      // points on either side of the interval being interpolated.
      var localData = new float[4];

      // With a single plane the distribution is treated as the same in every direction. One value
      // is computed per target vertical angle and written to all target horizontal angles.
      if (paddedHorizAngles.Length == 1)
      {
        for (int pV = 0; pV < targetVertAngles.Length; pV++)
        {
          float vert = targetVertAngles[pV];

          // don't interpolate past -90 or + 90 degrees
          if (vert < paddedVertAngles[1] || vert > paddedVertAngles[paddedVertAngles.Length - 2])
          {
            continue;
          }

          int lID = this.FindLowerVertIndex(vert);

          // Maps the target angle into 0..1 within its interval. For example, 7° between padded
          // samples 5° and 10° gives 0.4. The padded angles must be strictly increasing, or this
          // divides by zero.
          float scaledAngle = (vert - paddedVertAngles[lID]) / (paddedVertAngles[lID + 1] - paddedVertAngles[lID]);
          for (int i = 0; i < 4; i++)
          {
            localData[i] = this.paddedIntensities[0, (lID + i - 1)];
          }

          float resultValue = this.InterpolateIntensity(scaledAngle, localData);
          // The cubic can overshoot below zero next to a steep drop in intensity, and a negative
          // intensity is not kept.
          resultValue = (resultValue < 0.0f) ? 0.0f : resultValue;

          for (int pH = 0; pH < targetHorizAngles.Length; pH++)
          {
            radiometricPrimitive.Intensity.SetIntensity(pH, pV, resultValue);
          }
        }

        return;
      }

      // First pass: interpolate vertically along every padded horizontal plane, pad planes
      // included. The second pass then has the four horizontal neighbours it needs at each target
      // vertical angle.
      var tempResValues = new float[this.paddedHorizAngles.Length, this.targetVertAngles.Length];

      for (int xx = 0; xx < this.paddedHorizAngles.Length; xx++)
      {
        for (int pV = 0; pV < this.targetVertAngles.Length; pV++)
        {
          float vert = targetVertAngles[pV];

          // don't interpolate past -90 or + 90 degrees
          if (vert < paddedVertAngles[1] || vert > paddedVertAngles[paddedVertAngles.Length - 2])
          {
            continue;
          }

          int lID = this.FindLowerVertIndex(vert);

          float scaledAngle = (vert - paddedVertAngles[lID]) / (paddedVertAngles[lID + 1] - paddedVertAngles[lID]);
          for (int i = 0; i < 4; i++)
          {
            localData[i] = paddedIntensities[xx, (lID + i - 1)];
          }

          float resultValue = this.InterpolateIntensity(scaledAngle, localData);
          tempResValues[xx, pV] = (resultValue < 0.0f) ? 0.0f : resultValue;
        }
      }

      // Second pass: interpolate horizontally across the first-pass results for each target
      // direction, and store the final value.
      for (int pV = 0; pV < this.targetVertAngles.Length; pV++)
      {
        for (int pH = 0; pH < targetHorizAngles.Length; pH++)
        {
          float horiz = targetHorizAngles[pH];

          // don't interpolate past the bottom of a polar plot
          if (horiz < paddedHorizAngles[1] || horiz > paddedHorizAngles[paddedHorizAngles.Length - 2])
          {
            continue;
          }

          int lID = FindLowerHorizIndex(horiz);
          float scaledAngle = (horiz - paddedHorizAngles[lID]) / (paddedHorizAngles[lID + 1] - paddedHorizAngles[lID]);

          for (int xx = 0; xx < 4; xx++)
          {
            localData[xx] = tempResValues[(lID + xx - 1), pV];
          }

          float resultValue = InterpolateIntensity(scaledAngle, localData);
          resultValue = (resultValue < 0.0f) ? 0.0f : resultValue;
          radiometricPrimitive.Intensity.SetIntensity(pH, pV, resultValue);
        }
      }
    }

    /// <summary>
    /// Adds the padding to the vertAngles and intensities arrays.
    /// </summary>
    private void AddPadding(GenericPhotoData photoData)
    {
      this.paddedVertAngles = new float[photoData.NumVertAngles + 2];
      // Extrapolates one step past each end. Source angles 0 and 5 give -5 at the start, and 175
      // and 180 give 185 at the end.
      this.paddedVertAngles[0] = 2.0f * photoData.VertAngle(0) - photoData.VertAngle(1);
      for (int xx = 1; xx < this.paddedVertAngles.Length - 1; xx++)
      {
        this.paddedVertAngles[xx] = photoData.VertAngle(xx - 1);
      }

      this.paddedVertAngles[this.paddedVertAngles.Length - 1] = 2.0f * photoData.VertAngle(photoData.NumVertAngles - 1) - photoData.VertAngle(photoData.NumVertAngles - 2);

      // A single plane gets no horizontal padding. Its vertical pads copy the sample at index 1
      // (for example 5° for -5°) and at NumVertAngles-2 (175° for 185°), mirroring the data across
      // each pole.
      if (photoData.NumHorizAngles == 1)
      {
        paddedHorizAngles = photoData.HorizAngles.ToArray();
        this.paddedIntensities = new float[1, this.paddedVertAngles.Length];

        this.paddedIntensities[0, 0] = (float)photoData.Intensity(0, 1);
        for (int xx = 1; xx < this.paddedVertAngles.Length - 1; xx++)
        {
          this.paddedIntensities[0, xx] = (float)photoData.Intensity(0, xx - 1);
        }

        this.paddedIntensities[0, this.paddedVertAngles.Length - 1] = (float)photoData.Intensity(0, photoData.NumVertAngles - 2);
        return;
      }

      this.paddedHorizAngles = new float[photoData.NumHorizAngles + 2];
      this.paddedHorizAngles[0] = 2.0f * photoData.HorizAngle(0) - photoData.HorizAngle(1);
      for (int x = 1; x < this.paddedHorizAngles.Length - 1; x++)
      {
        this.paddedHorizAngles[x] = photoData.HorizAngle(x - 1);
      }

      this.paddedHorizAngles[this.paddedHorizAngles.Length - 1] = 2.0f * photoData.HorizAngle(photoData.NumHorizAngles - 1) - photoData.HorizAngle(photoData.NumHorizAngles - 2);
      this.paddedIntensities = new float[this.paddedHorizAngles.Length, this.paddedVertAngles.Length];

      for (int y = 1; y < this.paddedVertAngles.Length - 1; y++)
      {
        // The horizontal pads wrap around, because 0 and 360 are the same plane. The pad before 0°
        // takes the plane at index N-2 (355° on a 5° grid), and the pad after 360° takes index 1
        // (5°).
        this.paddedIntensities[0, y] = (float)photoData.Intensity((photoData.NumHorizAngles - 2), y - 1);
        for (int x = 1; x < this.paddedHorizAngles.Length - 1; x++)
        {
          this.paddedIntensities[x, y] = (float)photoData.Intensity(x - 1, y - 1);
        }

        this.paddedIntensities[this.paddedHorizAngles.Length - 1, y] = (float)photoData.Intensity(1, y - 1);
      }

      // The vertical pad rows take the opposite plane across the pole. With 73 planes at 5° steps,
      // halfDist is 35. Padded x=1 (0°) then reads plane 36 (180°), and x=0 (-5°) reads plane 35
      // (175°).
      int halfDist = (photoData.NumHorizAngles / 2) - 1;
      for (int x = 0; x < this.paddedHorizAngles.Length; x++)
      {
        int cI = (x + halfDist) % (photoData.NumHorizAngles - 1);
        this.paddedIntensities[x, 0] = (float)photoData.Intensity(cI, 1);
        this.paddedIntensities[x, this.paddedVertAngles.Length - 1] = (float)photoData.Intensity(cI, photoData.NumVertAngles - 2);
      }
    }

    #region interpolation support methods
    /// <summary>
    /// Returns one less than the first padded index from 2 upward whose angle is at or above the
    /// target, so the result stays in 1..Length-2 and lID-1..lID+2 stay in bounds. With pads
    /// -5,0,5,10, an angle of 7 returns 2 (5°), and an angle of 0 returns 1.
    /// </summary>
    private int FindLowerVertIndex(float localAngle)
    {
      for (int xx = 2; xx < this.paddedVertAngles.Length; xx++)
      {
        if (localAngle <= this.paddedVertAngles[xx])
        {
          return xx - 1;
        }
      }

      return 1;
    }

    private int FindLowerHorizIndex(float localAngle)
    {
      for (int xx = 2; xx < this.paddedHorizAngles.Length; xx++)
      {
        if (localAngle <= this.paddedHorizAngles[xx])
        {
          return xx - 1;
        }
      }

      return 1;
    }

    private float InterpolateIntensity(float scaledAngle, float[] localData)
    {
      if (localData.Length != 4)
      {
        return 0.0f;
      }

      // This is the Catmull-Rom spline through localData[1] and localData[2], with the outer
      // points shaping the slope. At scaledAngle 0 it returns localData[1], and at 1 it returns
      // localData[2].
      return (((-localData[0] + 3.0f * localData[1] - 3.0f * localData[2] + localData[3]) * (float)Math.Pow(scaledAngle, 3.0)) + ((2.0f * localData[0] - 5.0f * localData[1] + 4.0f * localData[2] - localData[3]) * (float)Math.Pow(scaledAngle, 2.0)) + (localData[2] - localData[0]) * scaledAngle) / 2.0f + localData[1];
    }
    #endregion
  }
}
