/*
 * Builds a press-fit acceptance envelope from seat length, nominal seat diameter and fitting
 * force, and checks recorded distance-force points against it. The constructor turns its
 * parameters into a closed polygon and stores it in TemplateData. IsTemplateMisfit then tests each
 * chart point before the seat end against that polygon. A small line-geometry helper with slope,
 * intercept and intersection sits alongside.
 */
using System;
using System.Drawing;
using ALRATRA.Logging;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// Slope and Intercept are recomputed from the two points on every access; a vertical line has
    /// an X difference of zero, which makes Slope infinite.
    /// </summary>
    internal class Line
    {
        public PointF Point1;
        public PointF Point2;

        public float Slope
        {
            get {
                return (Point2.Y - Point1.Y) / (Point2.X - Point1.X);
            }
        }

        public float Intercept
        {
            get
            {
                // Solves y = mx + b at Point2; for a vertical line the result is not finite, so
                // Intersection takes X from the vertical line instead.
                return Point2.Y - Point2.X * Slope;
            }
        }

        // Calculate the intersection between 2 lines
        public PointF Intersection(Line intersectingLine)
        {
            // Equal slopes throw here, since they would make the divisor below zero.
            if (Slope == intersectingLine.Slope)
            {
                throw new Exception("Parallel Lines do not intersect");
            }

            float x;
            float y;

            // Handle vertical lines first
            if (float.IsInfinity(Slope))
            {
                x = Point1.X;
                y = intersectingLine.Slope * x + intersectingLine.Intercept;
            }
            else if (float.IsInfinity(intersectingLine.Slope))
            {
                x = intersectingLine.Point1.X;
                y = Slope * x + Intercept;
            }
            else
            {
                // Example: y = 2x + 1 and y = -x + 4 give x = (4 - 1) / (2 + 1) = 1, then y = 3.
                x = (intersectingLine.Intercept - Intercept) / (Slope - intersectingLine.Slope);
                y = Slope * x + Intercept;
            }

            return new PointF(x, y);
        }

        public Line(PointF P1, PointF P2)
        {
            Point1 = P1;
            Point2 = P2;
        }
    }

    public class EN13260WheelTemplate : ITemplate
    {
        private float _seatLength;
        private float _nominalSeatDiameter;
        private float _fittingForce;
        private float _distFromStart;
        private float _distFromEnd;

        public DataPointList TemplateData { get; set; }

        public EN13260WheelTemplate(params object[] parameters)
        {
            _seatLength = Convert.ToSingle(parameters[0]);
            _nominalSeatDiameter = Convert.ToSingle(parameters[1]);
            _fittingForce = Convert.ToSingle(parameters[2]);
            // A null fourth or fifth parameter falls back to 30 or 25.
            _distFromStart = Convert.ToSingle(parameters[3] ?? 30);
            _distFromEnd = Convert.ToSingle(parameters[4] ?? 25);

            DataPointList outline = new DataPointList();

            // Example: length 200, force 1000, null distances give (0,0), (30,0), (200,850),
            // (200,1450), (175,1450), then (0, 1.3 × diameter).
            PointF pt1 = new PointF(0, 0);
            PointF pt2 = new PointF(_distFromStart, 0);
            PointF pt3 = new PointF(_seatLength, 0.85f * _fittingForce);
            PointF pt4 = new PointF(_seatLength, 1.45f * _fittingForce);
            PointF pt5 = new PointF(_seatLength - _distFromEnd, 1.45f * _fittingForce);
            PointF pt6 = new PointF(0, 1.3f * _nominalSeatDiameter);

            outline.Add(pt1.X, pt1.Y, SegmentType.Normal);
            outline.Add(pt2.X, pt2.Y, SegmentType.Normal);
            outline.Add(pt3.X, pt3.Y, SegmentType.Normal);
            outline.Add(pt4.X, pt4.Y, SegmentType.Normal);
            outline.Add(pt5.X, pt5.Y, SegmentType.Normal);
            outline.Add(pt6.X, pt6.Y, SegmentType.Normal);
            // Repeating the first point closes the polygon.
            outline.Add(pt1.X, pt1.Y, SegmentType.Normal);

            TemplateData = outline;
        }

        public bool IsTemplateMisfit(DataPointList chartData, bool detectionEnabled)
        {
            float seatEnd = _seatLength - _distFromEnd;

            // Check only until the end of the wheel seat and not on the full range of the chart
            for (int i = 0; i < chartData.Count - 1; i++)
            {
                if (chartData[i].Distance >= seatEnd)
                {
                    break;
                }

                ChartPoint point = chartData[i];

                try
                {
                    if (!Template.PointInPolygon(new PointF(point.Distance, point.Force), TemplateData))
                    {
                        // The flag only changes the log text; a point outside the polygon returns
                        // true either way.
                        string detection = detectionEnabled ? "" : "(but misfit detection was Disabled)";

                        Logger.LogInfo(
                            $"[MISFIT] - Chart falls outside of {GetType().Name}: Point ({point.Distance:F2}, {point.Force:F2}) not in template. {detection}");
                        return true;
                    }
                }
                catch
                {
                    Logger.LogInfo(
                        $"[EXCEPTION] Point in Polygon at ({point.Distance:F2}, {point.Force:F2}) not in {GetType().Name}.");
                    // An exception ends the check, and the method then returns false.
                    break;
                }
            }

            return false;
        }
    }
}
