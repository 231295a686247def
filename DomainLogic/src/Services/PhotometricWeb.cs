/*
 * Turns a candela table into 3D polylines that sketch a light distribution: yellow rings at
 * vertical angles, and meridians at horizontal angles colored by plane. Each point is a
 * PolarCoordinate direction times its candela value times a scale that puts the brightest value at
 * radius 2. Consecutive duplicate points are dropped, and angles closer than minStepSize to the
 * last drawn one are skipped. A table with one horizontal angle is drawn by
 * SingleHorizontalAngleCase at fixed 30-degree steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Calc;
using DomainData.DrawingEntity;
using CYRINO.Photom;
using DomainData.GeometryMath;
using System.Drawing;

namespace DomainLogic.Services;

public static class PhotometricWeb
{
    /// <summary>
    /// π/180; multiplying degrees by it gives radians for Math.Sin and Math.Cos.
    /// </summary>
    static double degreesToRadians = 0.017453292519943295;
    /// <summary>
    /// Minimum spacing in degrees, measured from the previously drawn angle rather than the
    /// previous table entry.
    /// </summary>
    static float minStepSize = 5;

    public static BaseDrawingEntity[] GeneratePhotometricWeb(CandelaData candelaData,Guid drawingId)
    {
        // Radius given to the largest candela; e.g. a maximum of 1000 cd gives cScale 0.002, so a
        // 500 cd value plots at radius 1.
        double distanceCandela = 2.0;
        double maxCandela = FindMax(candelaData.Candelas);
        double cScale = distanceCandela / maxCandela;

        // Single horizontal angle: rotationally symmetric distribution
        if (candelaData.HorizontalAngles.Length == 1)
        {
            // With one horizontal angle, Candelas has only row 0, which is reused for every
            // direction around the axis.
            return SingleHorizontalAngleCase(candelaData,drawingId,cScale);
        }
    
        List<BaseDrawingEntity> polylines = [];

        float previousVerticalAngle = 0;
        for (int v = 0; v < candelaData.VerticalAngles.Length; v++)
        {
            float currentVerticalAngle = candelaData.VerticalAngles[v];
            
            // previousVerticalAngle > 0 lets the first drawn ring through; with angles 0, 2.5, 5,
            // 7.5 the ring at 2.5 is drawn, 5 is skipped as only 2.5 away, and 7.5 is drawn as 5
            // away.
            bool stepTooSmall = v > 0 && previousVerticalAngle > 0 && ((currentVerticalAngle - previousVerticalAngle) < minStepSize);
            // At 0 and 180 degrees sin is 0, so every horizontal angle maps to one point on the
            // axis and no ring can be formed.
            if (!stepTooSmall && !FloatMath.NearlyEqual(currentVerticalAngle, 0) && !FloatMath.NearlyEqual(currentVerticalAngle,180))
            {
                List<XYZ> vertexPoints = [];
                for(int h = 0; h < candelaData.HorizontalAngles.Length; h++)
                {
                    float currentHorizontalAngle = candelaData.HorizontalAngles[h];
                    var polPoint = PolarCoordinate(currentHorizontalAngle,currentVerticalAngle) * candelaData.Candelas[h,v] * cScale;

                    // Equal consecutive points, such as repeated zero candelas collapsing to the
                    // origin, are kept once.
                    if(vertexPoints.Count == 0 || vertexPoints.Count > 0 && vertexPoints[^1] != polPoint)
                    {
                        vertexPoints.Add(polPoint);
                    }
                }

                if(Polyline3.ValidVerticies(vertexPoints.ToArray()))
                    polylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Yellow));

                // Updated only when a ring is drawn, so skipped angles do not move the spacing
                // reference.
                previousVerticalAngle = currentVerticalAngle;
            }

        }
        
        float previousHorizontalAngle = 0;
        for(int h = 0; h < candelaData.HorizontalAngles.Length; h++)
        {
            List<XYZ> vertexPoints = [];
            float currentHorizontalAngle = candelaData.HorizontalAngles[h];

            // Same spacing rule applied along horizontal angles; vertical 0 and 180 are not
            // excluded here, so each meridian reaches the axis ends.
            bool stepTooSmall = h > 0 && previousHorizontalAngle > 0 && ((currentHorizontalAngle - previousHorizontalAngle) < minStepSize);
            if (!stepTooSmall)
            {
                for(int v = 0; v < candelaData.VerticalAngles.Length; v++)
                {
                    float currentVerticalAngle = candelaData.VerticalAngles[v];
                    var polPoint = PolarCoordinate(currentHorizontalAngle,currentVerticalAngle) * candelaData.Candelas[h,v] * cScale;

                    if(vertexPoints.Count == 0 || vertexPoints.Count > 0 && vertexPoints[^1] != polPoint)
                    {
                        vertexPoints.Add(polPoint);
                    }
                }
                
                if(Polyline3.ValidVerticies(vertexPoints.ToArray()))
                {
                    // The 0 and 180 degree planes are blue, 90 and 270 are red, and all other
                    // meridians are yellow.
                    if(FloatMath.NearlyEqual(currentHorizontalAngle,0) || FloatMath.NearlyEqual(currentHorizontalAngle,180))
                        polylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Blue));
                    else if(FloatMath.NearlyEqual(currentHorizontalAngle,90) || FloatMath.NearlyEqual(currentHorizontalAngle,270))
                        polylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Red));
                    else 
                        polylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Yellow));
                }

                previousHorizontalAngle = currentHorizontalAngle;
            }
        }

        return polylines.ToArray();
    }

    /// <summary>
    /// Uses Candelas[0, v] for every direction. It synthesizes horizontal angles 0 to 360 in
    /// 30-degree steps, 13 values, so the last point lands on the same direction as the first and
    /// closes each ring.
    /// </summary>
    static BaseDrawingEntity[] SingleHorizontalAngleCase(CandelaData candelaData,Guid drawingId, double scale)
    {
        List<BaseDrawingEntity> tmpPolylines = [];

        float previousVerticalAngle = 0;
        for(int v = 0; v < candelaData.VerticalAngles.Length; v++)
        {
            float currentVerticalAngle = candelaData.VerticalAngles[v];

            bool stepTooSmall = v > 0 && previousVerticalAngle > 0 && ((currentVerticalAngle - previousVerticalAngle) < minStepSize);
            if (!stepTooSmall && !FloatMath.NearlyEqual(currentVerticalAngle, 0) && !FloatMath.NearlyEqual(currentVerticalAngle,180))
            {
                List<XYZ> vertexPoints = [];
                for(int h = 0; h <= 360; h+=30)
                {
                    float currentHorizontalAngle = h;
                    var polPoint = PolarCoordinate(currentHorizontalAngle,currentVerticalAngle) * candelaData.Candelas[0,v] * scale;

                    if(vertexPoints.Count == 0 || vertexPoints.Count > 0 && vertexPoints[^1] != polPoint)
                    {
                        vertexPoints.Add(polPoint);
                    }
                }

                if(Polyline3.ValidVerticies(vertexPoints.ToArray()))
                    tmpPolylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Yellow));

                previousVerticalAngle = currentVerticalAngle;
            }

        }
        
        // Meridians here have no step-size filtering; one is drawn for each synthesized angle that
        // yields valid vertices.
        for(int h = 0; h <= 360; h+=30)
        {
            List<XYZ> vertexPoints = [];
            float currentHorizontalAngle = h;

                for(int v = 0; v < candelaData.VerticalAngles.Length; v++)
                {
                    float currentVerticalAngle = candelaData.VerticalAngles[v];
                    var polPoint = PolarCoordinate(currentHorizontalAngle,currentVerticalAngle) * candelaData.Candelas[0,v] * scale;

                    if(vertexPoints.Count == 0 || vertexPoints.Count > 0 && vertexPoints[^1] != polPoint)
                    {
                        vertexPoints.Add(polPoint);
                    }
                }
                
                if(Polyline3.ValidVerticies(vertexPoints.ToArray()))
                {
                    if(FloatMath.NearlyEqual(currentHorizontalAngle,0) || FloatMath.NearlyEqual(currentHorizontalAngle,180))
                        tmpPolylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Blue));
                    else if(FloatMath.NearlyEqual(currentHorizontalAngle,90) || FloatMath.NearlyEqual(currentHorizontalAngle,270))
                        tmpPolylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Red));
                    else 
                        tmpPolylines.Add(new Polyline3(vertexPoints.ToArray(),drawingId,Color.Yellow));
                }
        }

        return tmpPolylines.ToArray();
    }

    /// <summary>
    /// Unit direction for the given angles: vertical 0 points straight down (z = -1), 90 lies in
    /// the horizontal plane, and 180 points up; e.g. h 90, v 90 gives (0, 1, 0).
    /// </summary>
    static XYZ PolarCoordinate(double horiDegrees, double vertDegrees)
    {
        double horiRadians = horiDegrees*degreesToRadians;
        double vertRadians = vertDegrees*degreesToRadians;
        double x = Math.Sin(vertRadians) * Math.Cos(horiRadians);
        double y = Math.Sin(vertRadians) * Math.Sin(horiRadians);
        double z = -Math.Cos(vertRadians);
        return new XYZ(x,y,z);
    }

    static double FindMax(double[,] data)
    {
        // Starting at double.MinValue lets any entry, even a negative one, replace it; an empty
        // table returns double.MinValue.
        double max = double.MinValue;

        for(int r = 0; r < data.GetLength(0); r++)
        {
            for(int c = 0; c < data.GetLength(1); c++)
            {
                if(data[r,c] > max)
                {
                    max = data[r,c];
                }
            }
        }

        return max;
    }


}
