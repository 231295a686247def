using System;
using System.Linq;

namespace CYRINO.Photom
{
  public static class PhotomCommon
  {
    /// <summary>
    /// Multiplying meters by this gives feet.
    /// </summary>
    public const float METERSTOFEET = 3.28084f;

    #region Spacing criteria methods

    /// <summary>
    /// Returns the maximum rounded dimension of a rectangle inscribed in an ellipse with the given diameters along x and y.
    /// </summary>
    /// <param name="dimension">First diameter</param>
    /// <returns>rounded dimension</returns>
    public static float RoundedDimension2D(float dimension)
    {
      // Equals diameter / sqrt(2), the side of a square inscribed in a circle of that diameter;
      // e.g. 2.0 gives about 1.414.
      return (float)Math.Sqrt(2.0) * dimension / 2.0f;
    }

    /// <summary>
    /// Returns the maximum rounded dimension of a box inscribed in an ellipsoid with the given diameters along x, y, and z.
    /// </summary>
    /// <param name="dimension">diameter</param>
    /// <returns>rounded dimension</returns>
    public static float RoundedDimension3D(float dimension)
    {
      // Equals diameter / sqrt(3), the edge of a cube inscribed in a sphere of that diameter; e.g.
      // 3.0 gives about 1.732.
      return dimension / (float)Math.Sqrt(3.0);
    }

    /// <summary>
    /// Returns the maximum rounded dimension of a rectangle inscribed in an ellipse with the given diameters along x and y.
    /// </summary>
    /// <param name="diameter1">First diameter</param>
    /// <param name="diameter2">Second diameter</param>
    /// <returns>rounded dimension</returns>
    public static (float roundedDimension1, float roundedDimension2) InscribedRectangleFromEllipse(float diameter1, float diameter2)
    {
      float rounded1 = RoundedDimension2D(diameter1);
      float rounded2 = RoundedDimension2D(diameter2);
      return (rounded1, rounded2);
    }

    /// <summary>
    /// Returns the maximum rounded dimension of a box inscribed in an ellipsoid with the given diameters along x, y, and z.
    /// </summary>
    /// <param name="diameter1">Spacing criteria horizontal</param>
    /// <param name="diameter2">Spacing criteria vertical</param>
    /// <param name="diameter3">Spacing criteria height</param>
    /// <returns>rounded spacing criteria</returns>
    public static (float roundedDimension1, float roundedDimension2, float roundedDimension3) InscribedBoxFromEllipsoid(float diameter1, float diameter2, float diameter3)
    {
      float rounded1 = RoundedDimension3D(diameter1);
      float rounded2 = RoundedDimension3D(diameter2);
      float rounded3 = RoundedDimension3D(diameter3);
      return (rounded1, rounded2, rounded3);
    }
    #endregion

    /// <summary>
    /// convert feet to meters and vice versa
    /// </summary>
    /// <param name="units">Enter Units.</param>
    /// <returns>The effective conversion factor in getting from feet to meters (or meters to feet)</returns>
    public static float GetUnitConversionFactor(Units units)
    {
      // Factors convert from meters; unrecognised units return 1, treating the value as already in
      // meters.
      switch(units)
      {
        case Units.Feet:
          return METERSTOFEET;
        case Units.Centimeters:
          return 100f;
        case Units.Millimeters:
          return 1000f;
        default:
          return 1;
      }
    }

    /// <summary>
    /// Trim Brackets (beginning and end of the string only) from words in a string.
    /// </summary>
    /// <param name="str">String that needs to be trimmed</param>
    /// <returns>Return the enclosed string</returns>
    public static string TrimBrackets(string str)
    {
      return str.Trim(new[] { '[', ']' } );
    }

    /// <summary>
    /// SuperTrim all or part of a string.  Since Trim only looks for specific chars at the beginning and end of a string, SuperTrim skips 1st number of leading chars and ends with the first good one.
    /// 
    /// </summary>
    /// <param name="str">String that needs to be trimmed</param>
    /// <returns> Return the Super Trimmed string </returns>
    public static string SuperTrim(string str)
    {
      str = LSuperTrim(str);
      str = RSuperTrim(str);
      return str;
    }

    /// <summary>
    /// Left Super Trim.
    /// </summary>
    /// <param name="str">Trim this string</param>
    /// <returns>Return the super trimmed string</returns>
    public static string LSuperTrim(string str)
    {
      int i = 0;

      for (int j = 0; j < str.Length; j++)
      {
        // Every character at or below the space code, including control characters, counts as
        // whitespace to strip.
        if (str[j] >= '!')   // '!' is one character after white space
        break;
        i++;
      }

      return str.Substring(i);
    }

    /// <summary>
    /// Right Super Trim.
    /// </summary>
    /// <param name="str">Trim this string</param>
    /// <returns>Return the super trimmed string</returns>
    public static string RSuperTrim(string str)
    {
      int i = 0;

      // The loop stops at j > 0, so the first character is never removed from the right; an
      // all-whitespace string keeps its first character here, but LSuperTrim has already emptied
      // it when called through SuperTrim.
      for (int j = str.Length - 1; j > 0; j--)
      {
        if (str[j] >= '!')   //'!' is one character after white space
        break;
        i++;
      }

      return str.Substring(0, (str.Length - i));
    }

    /// <summary>
    /// Convert a Photom B photometric data to C format
    /// </summary>
    /// <param name="photoData">Photometric data to convert.</param>
    public static void ConvertPhotomBtoC(GenericPhotoData photoData)
    {
      // Only type B (PhotoType 2) is converted; other data is left untouched.
      if (photoData.PhotoType != 2)
      {
        return;
      }

      var DegreesToRadians = System.Math.PI / 180.0;
      var RadiansToDegrees = 180.0 / System.Math.PI;
      float smallestStep = 90;

      // find smallest angular step in vert & horiz
      for (int i = 1; i < photoData.NumVertAngles; i++)
      {
        // The smallest source step, capped at 90, picks the output grid resolution so the C grid
        // is at least as fine as the B data.
        smallestStep = System.Math.Min(smallestStep, photoData.VertAngle(i) - photoData.VertAngle(i - 1));
      }

      for (int i = 1; i < photoData.NumHorizAngles; i++)
      {
        smallestStep = System.Math.Min(smallestStep, photoData.HorizAngle(i) - photoData.HorizAngle(i - 1));
      }

      float stepSize;
      if (smallestStep < 2.5f)
      {
        stepSize = 1.0f;
      }
      else if (smallestStep < 5.0f)
      {
        stepSize = 2.5f;
      }
      else
      {
        stepSize = 5.0f;
      }

      // The vertical grid reaches the last source vertical angle, e.g. 90 at step 5 gives 19
      // angles; horizontally it always spans 0..360.
      float[] newVA = new float[(int)Math.Round(photoData.VertAngles.Last() / stepSize, 0) + 1];
      for (int i = 0; i < newVA.Length; i++)
      {
        newVA[i] = i * stepSize;
      }

      float[] newHA = new float[(int)Math.Round(360 / stepSize, 0) + 1];
      for (int i = 0; i < newHA.Length; i++)
      {
        newHA[i] = i * stepSize;
      }

      double[,] newInts = new double[newHA.Length, newVA.Length];

      for (int hIndex = 0; hIndex < newHA.Length; hIndex++)
      {
        for (int vIndex = 0; vIndex < newVA.Length; vIndex++)
        {
          // Standard C to B coordinate mapping: for C angles (gamma, C), the B vertical angle is
          // atan(tan gamma * cos C).
          double v = System.Math.Atan(System.Math.Tan(newVA[vIndex] * DegreesToRadians) * System.Math.Cos((double)newHA[hIndex] * DegreesToRadians)) * RadiansToDegrees;

          // Directions the B data does not cover receive zero intensity.
          if (v < photoData.VertAngles.First() || v > photoData.VertAngles.Last())
          {
            newInts[hIndex, vIndex] = 0.0;
            continue;
          }

          int lLI = 0;
          while (photoData.VertAngle(System.Math.Min(lLI + 1, (photoData.NumVertAngles - 1))) < v && lLI + 1 <= photoData.NumVertAngles - 1)
          {
            lLI = lLI + 1;
          }

          int lUI = System.Math.Min(lLI + 1, (photoData.NumVertAngles - 1));
          // The 1e-06 guards against division by zero when lLI and lUI coincide at the last angle.
          double vFactor = (v - photoData.VertAngle(lLI)) / (photoData.VertAngle(lUI) - photoData.VertAngle(lLI) + 1e-06);

          double h;
          // Symmetric B data starting below zero and half data starting at zero use opposite signs
          // for the B horizontal angle.
          if (photoData.HorizAngle(0) < 0)
          {
            h = System.Math.Atan(System.Math.Tan(newVA[vIndex] * DegreesToRadians) * System.Math.Sin(newHA[hIndex] * DegreesToRadians) * System.Math.Cos(v * DegreesToRadians)) * RadiansToDegrees;
          }
          else
          {
            h = System.Math.Atan(System.Math.Tan(newVA[vIndex] * DegreesToRadians) * System.Math.Sin(-newHA[hIndex] * DegreesToRadians) * System.Math.Cos(v * DegreesToRadians)) * RadiansToDegrees;
          }

          // Snaps near-zero results so rounding does not put h just below a 0-degree first angle
          // and zero the sample.
          if (System.Math.Abs(h) < 0.001)
          {
            h = 0.0;
          }

          if (h < photoData.HorizAngles.First() || h > photoData.HorizAngles.Last())
          {
            newInts[hIndex, vIndex] = 0.0;
            continue;
          }

          int hLI = 0;
          while (photoData.HorizAngle(System.Math.Min(hLI + 1, (photoData.NumHorizAngles - 1))) < h && hLI + 1 <= photoData.NumHorizAngles - 1)
          {
            hLI = hLI + 1;
          }

          int hUI = System.Math.Min(hLI + 1, (photoData.NumHorizAngles - 1));
          double hFactor = (h - photoData.HorizAngle(hLI)) / (photoData.HorizAngle(hUI) - photoData.HorizAngle(hLI) + 1e-06);

          // Bilinear interpolation: along the horizontal at both vertical bounds, then along the
          // vertical.
          double lVal = photoData.Intensity(hLI, lLI) + (photoData.Intensity(hUI, lLI) - photoData.Intensity(hLI, lLI)) * hFactor;
          double uVal = photoData.Intensity(hLI, lUI) + (photoData.Intensity(hUI, lUI) - photoData.Intensity(hLI, lUI)) * hFactor;
          double cVal = lVal + (uVal - lVal) * vFactor;
          newInts[hIndex, vIndex] = System.Math.Max(0.0, cVal);
        }
      }

      if (photoData.HorizAngles.First() == 0.0f)
      {
        // for 0 - 90 interpolations fill in the horizontal (180) to horizontal +(90 to 0 & 270 to 360) degree wedges with the right data
        for (int vIndex = 0; vIndex < newVA.Length; vIndex++)
        {
          // Half-range data leaves one side empty; it is filled with the mirror image, copying
          // column N - 1 - h into column h.
          for (int hIndex = 0; hIndex < newHA.Length / 2; hIndex++)  // iterates over both 90 deg wedges
          {
            newInts[hIndex, vIndex] = newInts[newHA.Length - 1 - hIndex, vIndex];
          }
        }
      }

      // Clones so the photometry does not share arrays with this method's locals.
      photoData.VertAngles = (float[])newVA.Clone();
      photoData.HorizAngles = (float[])newHA.Clone();
      photoData.Intensities = (double[,])newInts.Clone();
      photoData.PhotoType = 1;
    }


    /// <summary>
    /// Method to calculate zonal lumens.
    /// </summary>
    /// <param name="genericPhotoData">generic photometric data</param>
    internal static void CalculateZonalLumens(GenericPhotoData genericPhotoData)
    {
      // We only need to do this for photometry data that is in the Type C format
      if (genericPhotoData.PhotoType == 2)
      {
        return;
      }

      // 19 cells of 10 degrees cover 0 to 180; a 180-degree endpoint lands in cell 18.
      var tempLZonalLumens = new double[19]; // for Zonal Lumens
      double tempLumens = 0;
      double tempLumensDown = 0.0;
      double tempLumensUp = 0.0;

      var avgInts = new double[genericPhotoData.NumVertAngles]; // for intermediate average intensity

      // determine average intensity at v angle
      for (int v = 0; v < genericPhotoData.NumVertAngles; v++)
      {
        // Each horizontal sample is weighted by the arc halfway to its neighbours, so uneven
        // spacing still gives a true average.
        if (genericPhotoData.NumHorizAngles > 1)
        {
          double sumIntV = 0;
          float swaths = 0;
          for (int h = 0; h < genericPhotoData.NumHorizAngles; h++)
          {
            float thetaB = 0;
            float thetaE = 360;
            if (h == 0)
            {
              thetaB = genericPhotoData.HorizAngle(h);
              thetaE = ((genericPhotoData.HorizAngle(h) + genericPhotoData.HorizAngle(h + 1)) / 2.0f);
            }
            else if (h == genericPhotoData.NumHorizAngles - 1)
            {
              thetaB = ((genericPhotoData.HorizAngle(h - 1) + genericPhotoData.HorizAngle(h)) / 2.0f);
              thetaE = genericPhotoData.HorizAngle(h);
            }
            else
            {
              thetaB = ((genericPhotoData.HorizAngle(h - 1) + genericPhotoData.HorizAngle(h)) / 2.0f);
              thetaE = ((genericPhotoData.HorizAngle(h) + genericPhotoData.HorizAngle(h + 1)) / 2.0f);
            }

            float arc = thetaE - thetaB;
            swaths = swaths + arc;
            sumIntV = sumIntV + (genericPhotoData.Intensity(h, v) * arc);
          }

          avgInts[v] = sumIntV / swaths;
        }
        else
        {
          avgInts[v] = genericPhotoData.Intensity(0, v);
        }
      }

      for (int v = 0; v < genericPhotoData.NumVertAngles; v++)
      {
        float thetaB = 0;
        float thetaE = 360;
        if (v == 0)
        {
          thetaB = genericPhotoData.VertAngle(v);
          thetaE = ((genericPhotoData.VertAngle(v) + genericPhotoData.VertAngle(v + 1)) / 2.0f);
        }
        else if (v == (genericPhotoData.NumVertAngles - 1))
        {
          thetaB = ((genericPhotoData.VertAngle(v - 1) + genericPhotoData.VertAngle(v)) / 2.0f);
          thetaE = genericPhotoData.VertAngle(v);
        }
        else
        {
          thetaB = ((genericPhotoData.VertAngle(v - 1) + genericPhotoData.VertAngle(v)) / 2.0f);
          thetaE = ((genericPhotoData.VertAngle(v) + genericPhotoData.VertAngle(v + 1)) / 2.0f);
        }

        float totalArc = thetaE - thetaB;

        // Solid-angle lumens of a zone: 2 pi (cos thetaB - cos thetaE) times the average
        // intensity. For 0 to 2.5 degrees at 1000 cd this is about 6.0 lm.
        double l = 2.0 * System.Math.PI * ((System.Math.Cos((thetaB * System.Math.PI) / 180.0)) - (System.Math.Cos((thetaE * System.Math.PI) / 180.0))) * avgInts[v];

        tempLumens = tempLumens + l;

        if (thetaE <= 90)
        {
          tempLumensDown = tempLumensDown + l;
        }
        else if (thetaB >= 90)
        {
          tempLumensUp = tempLumensUp + l;
        }
        else
        {
          // A zone straddling 90 degrees is split by the fraction of its arc below horizontal.
          double frac = (90.0f - thetaB) / totalArc;
          tempLumensDown = tempLumensDown + (frac * l);
          tempLumensUp = tempLumensUp + ((1.0 - frac) * l);
        }

        // Totals are rewritten every iteration; only the values after the last vertical angle are
        // final.
        genericPhotoData.TotalLumens = tempLumens;
        genericPhotoData.ZonalLumensDown = tempLumensDown;
        genericPhotoData.ZonalLumensUp = tempLumensUp;

        float dTheta = (totalArc) / 100.0f;
        // Each zone is split into 100 slices so a zone crossing a 10-degree boundary feeds both
        // cells.
        for (int i = 0; i < 100; i++)
        {
          float thetaB0 = thetaB + (i * dTheta);
          float thetaE0 = thetaB0 + (dTheta);
          double l0 = 2.0 * System.Math.PI * ((System.Math.Cos((thetaB0 * System.Math.PI) / 180.0)) - (System.Math.Cos((thetaE0 * System.Math.PI) / 180.0))) * avgInts[v];
          int cell = (int)(((thetaB0 + thetaE0) / 2.0f) / 10); // puts accumulate lumens in ten degree cells
          try
          {
            tempLZonalLumens[cell] = tempLZonalLumens[cell] + l0;
          }
          catch (Exception e)
          {
            // An index past cell 18 means vertical angles beyond 180.
            throw new InvalidPhotometryDataException("Index out of bounds. Cd array passed 180 deg.", e);
          }
        }
      }

      genericPhotoData.ZonalLumens = tempLZonalLumens;
    }

    /// <summary>
    /// Calculates the spacing criterion (0 and 90 degrees).
    /// </summary>
    /// <param name="genericPhotoData">generic photometric data</param>
    internal static void CalculateSpacingCriterion(GenericPhotoData genericPhotoData)
    {
      // We only need to do this for photometry data that is in the Type C format
      if (genericPhotoData.PhotoType == 2)
      {
        return;
      }

      // Downward share in percent selects the CIE class: over 90 direct, over 60 semi-direct, over
      // 40 general diffuse, over 10 semi-indirect, otherwise indirect.
      double downwardPercent = (genericPhotoData.ZonalLumensDown / genericPhotoData.TotalLumens) * 100;
      if (downwardPercent > 90.0)
      {
        genericPhotoData.CIEClass = "Direct";
      }
      else if (downwardPercent > 60.0)
      {
        genericPhotoData.CIEClass = "Semi-Direct";
      }
      else if (downwardPercent > 40.0)
      {
        genericPhotoData.CIEClass = "General Diffuse";
      }
      else if (downwardPercent > 10.0)
      {
        genericPhotoData.CIEClass = "Semi-Indirect";
      }
      else if (downwardPercent <= 10.0)
      {
        genericPhotoData.CIEClass = "Indirect";
      }

      // With 1 percent or less going down there is no useful downward beam, so spacing criteria
      // are zeroed.
      if (downwardPercent <= 1.0)   // exit if luminaire is indirect
      {
        genericPhotoData.SpacingCriteria0 = 0.0;
        genericPhotoData.SpacingCriteria90 = 0.0;
        return;
      }

      double[][] vBands = PhotomCommon.GetVerticalBands(genericPhotoData);
      // calculate spacing criteria
      double totalSpacing = 2.0 * System.Math.Tan(PhotomCommon.HalfMaxAngle(vBands[0], genericPhotoData.VertAngles) * System.Math.PI / 180.0);
      genericPhotoData.SpacingCriteria0 = totalSpacing;
      if (vBands[1] != null && vBands.Length != 0)
      {
        totalSpacing = 2.0 * System.Math.Tan(PhotomCommon.HalfMaxAngle(vBands[1], genericPhotoData.VertAngles) * System.Math.PI / 180.0);
        genericPhotoData.SpacingCriteria90 = totalSpacing;
      }
      else
      {
        genericPhotoData.SpacingCriteria90 = genericPhotoData.SpacingCriteria0;
      }

      // Opposite planes (180 with 0, 270 with 90) are averaged when present.
      if (vBands[2] != null && vBands.Length != 0)
      {
        totalSpacing = 2.0 * System.Math.Tan(PhotomCommon.HalfMaxAngle(vBands[2], genericPhotoData.VertAngles) * System.Math.PI / 180.0);
        genericPhotoData.SpacingCriteria0 = (genericPhotoData.SpacingCriteria0 + totalSpacing) / 2.0;
      }

      if (vBands[3] != null && vBands.Length != 0)
      {
        totalSpacing = 2.0 * System.Math.Tan(PhotomCommon.HalfMaxAngle(vBands[3], genericPhotoData.VertAngles) * System.Math.PI / 180.0);
        genericPhotoData.SpacingCriteria90 = (genericPhotoData.SpacingCriteria90 + totalSpacing) / 2.0;
      }
    }

    /// <summary>
    /// Used to compute the half maximum angle on a vertical slice of intensity with ID "Band." At the minimum,
    /// the vertical slices at Phi = 0 and Phi = 90 should be the only slices included.  Adding slices at 180 and 270
    /// doesn /t seem to change the outcome but would increase accuracy.
    /// </summary>
    /// <param name="verticalBand">Vertical band.</param>
    /// <param name="vertAngles">Vert angles.</param>
    /// <returns></returns>
    private static double HalfMaxAngle(double[] verticalBand, float[] vertAngles)
    {
      double lInt = verticalBand[0];
      double tempInt = verticalBand[0];
      int rbIndex = -1;
      for (int i = 1; i < vertAngles.Length; i++)
      {
        // Multiplying by cos cubed turns intensity into horizontal illuminance on a plane below,
        // which is compared against half the nadir value.
        tempInt = verticalBand[i] * System.Math.Pow(System.Math.Cos(vertAngles[i] * System.Math.PI / 180.0), 3);
        if (tempInt * 2.0 < verticalBand[0])
        {
          rbIndex = i - 1;
          break;
        }

        lInt = tempInt;
      }

      if (rbIndex < 0)
      {
        // -1 means the curve never fell below half, which makes the spacing result negative.
        return -1.0;
      }

      // Linear interpolation between the last sample above half and the first below it.
      double intFraction = ((verticalBand[0] / 2.0) - lInt) / (tempInt - lInt);
      return vertAngles[rbIndex] + (intFraction * (vertAngles[rbIndex + 1] - vertAngles[rbIndex]));
    }

    /// <summary>
    /// Gets the vertical bands used in computing the half maximum angle
    /// </summary>
    /// <param name="genericPhotoData">GenericPhotoData object</param>
    /// <returns>returns an ordered array of vertical bands. Position [0] is always phi = 0. Position [1] is always phi = 90.
    /// Position [2] is always phi = 180. Position [3] is always phi = 270</returns>
    private static double[][] GetVerticalBands(GenericPhotoData genericPhotoData)
    {
      var vertBands = new double[4][];
      vertBands[0] = new double[genericPhotoData.NumVertAngles];

      int plane90Index = -1;
      int plane180Index = -1;
      int plane270Index = -1;
      for (int i = 0; i < genericPhotoData.NumHorizAngles; i++)
      {
        // Each band takes the last horizontal index before the angle passes 90, 180 or 270, i.e.
        // the plane at or just below it.
        if (genericPhotoData.HorizAngle(i) > 90 && plane90Index < 0)
        {
          plane90Index = i - 1;
          continue;
        }
        else if (genericPhotoData.HorizAngle(i) > 180 && plane180Index < 0)
        {
          plane180Index = i - 1;
          continue;
        }
        else if (genericPhotoData.HorizAngle(i) > 270 && plane270Index < 0)
        {
          plane270Index = i - 1;
          continue;
        }
      }

      for (int i = 0; i < genericPhotoData.NumVertAngles; i++)
      {
        vertBands[0][i] = genericPhotoData.Intensity(0, i);
      }

      // Index 0 would repeat band 0, so only positive indices create a band; missing bands stay
      // null.
      if (plane90Index > 0) // yes, this is a bit odd, but otherwise the layout is incorrect
      {
        vertBands[1] = new double[genericPhotoData.NumVertAngles];
        for (int i = 0; i < genericPhotoData.NumVertAngles; i++)
        {
          vertBands[1][i] = genericPhotoData.Intensity(plane90Index, i);
        }
      }

      if (plane180Index > 0) // yes, this is a bit odd, but otherwise the layout is incorrect
      {
        vertBands[2] = new double[genericPhotoData.NumVertAngles];
        for (int i = 0; i < genericPhotoData.NumVertAngles; i++)
        {
          vertBands[2][i] = genericPhotoData.Intensity(plane180Index, i);
        }
      }

      if (plane270Index > 0) // yes, this is a bit odd, but otherwise the layout is incorrect
      {
        vertBands[3] = new double[genericPhotoData.NumVertAngles];
        for (int i = 0; i < genericPhotoData.NumVertAngles; i++)
        {
          vertBands[3][i] = genericPhotoData.Intensity(plane270Index, i);
        }
      }

      return vertBands;
    }
  }
}
