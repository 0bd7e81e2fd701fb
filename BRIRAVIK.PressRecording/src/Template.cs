/*
 * Builds chart templates (an AAR wheel template or an EN13260 wheel template) from recorder
 * settings and measured press data, and tests whether points lie inside polygons. The view-model
 * overload pulls the settings, the peak distance and the force limits out of the mounted
 * component, then hands them to the settings-list overload. Both settings overloads split a
 * comma-separated TemplateSettings string into positional numbers whose meaning depends on the
 * template type, with defaults for missing positions. The two polygon routines both apply the
 * even-odd crossing rule, one over DataPointList and one over a PointF array.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using LORRANIA.Charts;
using BRIRAVIK.Services.ViewModels;
namespace BRIRAVIK.PressRecording
{
    public static class Template
    {
        /// <summary>
        /// Returns null when there are no recording settings, when the chart data is empty, or when
        /// extraction throws. Peak distance is the largest Distance in the chart data. The force
        /// limits go through Convert.ToSingle, so a null value becomes 0.
        /// </summary>
        public static ITemplate GetTemplate(MountedComponentViewModel vm, TemplateType? templateType)
        {
            try
            {
                var recorderSettings = vm.Configuration?.RecordingSettings;
                if (recorderSettings == null) return null;
                var data = new DataPointList(vm.MountData?.ChartData);
                if (data == null || !data.Any()) return null;
                return GetTemplate(recorderSettings, templateType, Convert.ToSingle(data?.Max(d => d.Distance)), Convert.ToSingle(vm.MountData?.AarMinForce), Convert.ToSingle(vm.MountData?.AarMaxForce));
            }
            catch (Exception e)
            {
                return null;
            }
        }


        /// <summary>
        /// If no type is passed, the "TemplateType" setting is parsed instead. An unparsable value
        /// becomes None, which matches no case and returns null.
        /// </summary>
        public static ITemplate GetTemplate(ComponentConfigurationSettingList recorderSettings, TemplateType? templateType, float peakDistance, float minForce, float maxForce)
        {
            if (recorderSettings == null) return null;
            if (!templateType.HasValue)
            {
                if(Enum.TryParse(recorderSettings["TemplateType"], out TemplateType t))
                {
                    templateType = t;
                }
                else
                {
                    templateType = TemplateType.None;
                }
            }
            try
            {
                // A missing TemplateSettings value falls back to "30". The AAR case reads that as
                // percentOfStroke 30, and the EN13260 case reads it as seatLength 30. For example,
                // "120,180,400" with EN13260 gives seat length 120, diameter 180, force 400, and
                // defaults of 30 and 25 for the distances.
                var settings = string.IsNullOrEmpty(recorderSettings["TemplateSettings"]) ? "30" : recorderSettings["TemplateSettings"];
                var par = settings?.Split(',');
                switch (templateType)
                {
                    case TemplateType.AarWheelTemplate:
                        var percentOfStroke = par.Length > 0 ? Convert.ToSingle(par[0]) : 0;
                        return new AarWheelTemplate(peakDistance, minForce, maxForce, percentOfStroke );
                    case TemplateType.En13260Template:
                        var seatLength = par.Length > 0 ? Convert.ToSingle(par[0]) : 0;
                        var nominalSeatDiameter = par.Length > 1 ? Convert.ToSingle(par[1]) : 0;
                        var fittingForce = par.Length > 2 ? Convert.ToSingle(par[2]) : 0;
                        // Positions 3 and 4 are optional and default to 30 and 25.
                        var distFromStart = par.Length > 3 ? Convert.ToSingle(par[3]) : 30;
                        var distFromEnd = par.Length > 4 ? Convert.ToSingle(par[4]) : 25;
                        return new EN13260WheelTemplate(seatLength, nominalSeatDiameter, fittingForce, distFromStart, distFromEnd);
                }
            }
            catch (Exception e)
            {
                // Convert.ToSingle parses with the current culture, and a non-numeric entry
                // throws. The whole lookup then yields null rather than a partly filled template.
                return null;
            }
            return null;
        }



        /// <summary>
        /// Uses the same positional mapping but reads typed properties. A null TemplateSettings
        /// becomes an empty array, so every parameter takes its default (0, or 30/25 for the
        /// EN13260 distances), unlike the "30" fallback above.
        /// </summary>
        public static ITemplate GetTemplate(RecorderSettings recorderSettings, TemplateType? templateType, float peakDistance, float minForce, float maxForce)
        {
            if (!templateType.HasValue)
            {
                templateType = recorderSettings.TemplateType;
            }
            try
            {
                var par = recorderSettings.TemplateSettings?.Split(',') ?? new string[0];
                switch (templateType)
                {
                    case TemplateType.AarWheelTemplate:
                        var percentOfStroke = par.Length > 0 ? Convert.ToSingle(par[0]) : 0;
                        return new AarWheelTemplate(peakDistance, minForce, maxForce, percentOfStroke);
                    case TemplateType.En13260Template:
                        var seatLength = par.Length > 0 ? Convert.ToSingle(par[0]) : 0;
                        var nominalSeatDiameter = par.Length > 1 ? Convert.ToSingle(par[1]) : 0;
                        var fittingForce = par.Length > 2 ? Convert.ToSingle(par[2]) : 0;
                        var distFromStart = par.Length > 3 ? Convert.ToSingle(par[3]) : 30;
                        var distFromEnd = par.Length > 4 ? Convert.ToSingle(par[4]) : 25;
                        return new EN13260WheelTemplate(seatLength, nominalSeatDiameter, fittingForce, distFromStart, distFromEnd);
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return null;
        }


        /// <summary>
        /// Treats Distance as X and Force as Y. Needs at least one point, because polygon[0] is
        /// read before the loop. A point outside the bounding box is rejected before any edge is
        /// tested.
        /// </summary>
        public static bool PointInPolygon(PointF p, DataPointList polygon)
        {
            double minX = polygon[0].Distance;
            double maxX = polygon[0].Distance;
            double minY = polygon[0].Force;
            double maxY = polygon[0].Force;
            for (int n = 1; n < polygon.Count; n++)
            {
                PointF q = new PointF(polygon[n].Distance, polygon[n].Force);
                minX = Math.Min(q.X, minX);
                maxX = Math.Max(q.X, maxX);
                minY = Math.Min(q.Y, minY);
                maxY = Math.Max(q.Y, maxY);
            }

            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
            {
                return false;
            }

            // https://en.wikipedia.org/wiki/Even%E2%80%93odd_rule
            // https://www.codecodex.com/wiki/Calculate_if_a_point_is_in_a_given_polygon#C

            bool isInside = false;
            // j trails i, so each pass examines the edge from vertex j to vertex i, starting with
            // the closing edge from the last vertex to the first. For the square
            // (0,0),(10,0),(10,10),(0,10) and p=(5,5), only the x=10 edge crosses to the right of
            // p, so there is one toggle and the point is inside.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                // The straddle test means the two Force values differ, so the interpolation never
                // divides by zero.
                if (((polygon[i].Force > p.Y) != (polygon[j].Force > p.Y)) &&
                 (p.X < (polygon[j].Distance - polygon[i].Distance) * (p.Y - polygon[i].Force) / (polygon[j].Force - polygon[i].Force) + polygon[i].Distance))
                {
                    isInside = !isInside;
                }
            }

            return isInside;
        }

        /// <summary>
        /// Counts crossings to the left of the test point instead, with no bounding-box check. The
        /// &lt; and &gt;= pair counts a vertex lying on the ray once, not twice. An empty array
        /// returns false.
        /// </summary>
        public static bool IsPointInPolygon4(PointF[] polygon, PointF testPoint)
        {
            bool result = false;
            int j = polygon.Count() - 1;
            for (int i = 0; i < polygon.Count(); i++)
            {
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y ||
                    polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

    }
}
