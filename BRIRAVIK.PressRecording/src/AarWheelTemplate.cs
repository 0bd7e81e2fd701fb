using System;
using ALRATRA.Logging;
using LORRANIA.Charts;

namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// The AAR mounting window: over the last <c>percentOfStroke</c> percent of the stroke (up to
    /// the peak distance) the force must stay between the AAR minimum and maximum force.
    /// </summary>
    public class AarWheelTemplate : ITemplate
    {
        private readonly float _windowStart;
        private readonly float _minForce;
        private readonly float _maxForce;

        public DataPointList TemplateData { get; set; }

        public AarWheelTemplate(float peakDistance, float minForce, float maxForce, float percentOfStroke)
        {
            _windowStart = peakDistance * (1 - percentOfStroke / 100);
            _minForce = minForce;
            _maxForce = maxForce;

            // A rectangle, closed on its first point like the EN 13260 outline.
            var outline = new DataPointList();
            outline.Add(_windowStart, minForce, SegmentType.Normal);
            outline.Add(peakDistance, minForce, SegmentType.Normal);
            outline.Add(peakDistance, maxForce, SegmentType.Normal);
            outline.Add(_windowStart, maxForce, SegmentType.Normal);
            outline.Add(_windowStart, minForce, SegmentType.Normal);
            TemplateData = outline;
        }

        public bool IsTemplateMisfit(DataPointList chartData, bool detectionEnabled)
        {
            // The last point is the closing point (force 0 at the end of travel) of a loaded curve.
            for (int i = 0; i < chartData.Count - 1; i++)
            {
                ChartPoint point = chartData[i];
                if (point.Distance < _windowStart || (point.Force >= _minForce && point.Force <= _maxForce))
                    continue;

                string detection = detectionEnabled ? "" : "(but misfit detection was Disabled)";
                Logger.LogInfo(
                    $"[MISFIT] - Chart falls outside of {GetType().Name}: Point ({point.Distance:F2}, {point.Force:F2}) not in template. {detection}");
                return true;
            }

            return false;
        }
    }
}
