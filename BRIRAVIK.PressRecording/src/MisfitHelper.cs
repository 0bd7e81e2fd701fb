using System;
using System.Linq;
using LORRANIA.Charts;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// Misfit detection over a recorded mount curve (force against distance), with the checks and
    /// limits of <see cref="MisfitSettings"/>.
    /// </summary>
    public static class MisfitHelper
    {
        public static MisfitSettings MisfitSettings { get; set; } = new MisfitSettings();

        /// <summary>
        /// The top of the curve's last vertical line: the highest force at the furthest distance,
        /// where the stroke ends. Null for an empty curve.
        /// </summary>
        public static ChartPoint VerticalLinePeak(DataPointList data)
        {
            if (data == null || data.Count == 0) return null;
            var furthest = data.Max(p => p.Distance);
            return data.Where(p => p.Distance == furthest).OrderByDescending(p => p.Force).First();
        }

        /// <summary>
        /// Where the end spike starts: going back from the peak, the last point before the
        /// averaged slope falls under SpikeDetectionSlopeSetpoint. Null when no setpoint is set or
        /// the curve ends without a spike.
        /// </summary>
        public static ChartPoint GetSpikeBase(DataPointList data)
        {
            var setpoint = MisfitSettings?.SpikeDetectionSlopeSetpoint;
            var peak = VerticalLinePeak(data);
            if (setpoint == null || peak == null) return null;

            int slopes = Math.Max(1, (int)Math.Round(MisfitSettings.SpikeDetectionSlopesToAverage));
            int top = data.IndexOf(peak);
            int spikeBase = top;
            while (spikeBase > 0 && AverageSlope(data, spikeBase, slopes) >= setpoint)
                spikeBase--;
            return spikeBase < top ? data[spikeBase] : null;
        }

        /// <summary>
        /// Runs the enabled checks in the order of <see cref="MisfitCode"/> and gives the first
        /// misfit found, or None.
        /// </summary>
        public static bool HasMisfits(DataPointList data, ITemplate template, decimal minForce, decimal maxForce, out MisfitCode misfit)
        {
            misfit = FindMisfit(data, template, (float)minForce, (float)maxForce);
            return misfit != MisfitCode.None;
        }

        private static MisfitCode FindMisfit(DataPointList data, ITemplate template, float minForce, float maxForce)
        {
            var settings = MisfitSettings ?? new MisfitSettings();
            var peak = VerticalLinePeak(data);
            if (peak == null)
                return settings.DetectAbnormalMounts ? MisfitCode.AbnormalMount : MisfitCode.None;

            // The stroke ends at the peak; what follows is the closing line of a loaded curve.
            var stroke = data.Take(data.IndexOf(peak) + 1).ToList();
            float travel = peak.Distance;
            // The mounting force is the force where the end spike starts, or the peak's without one.
            float mountingForce = (GetSpikeBase(data) ?? peak).Force;
            int reachedMin = stroke.FindIndex(p => p.Force >= minForce);

            bool entrySpike = false, pressureDip = false, dropoff = false, distanceVariation = false;
            float highestForce = 0, furthest = 0;
            for (int i = 0; i < stroke.Count; i++)
            {
                var p = stroke[i];
                if (i > 0 && p.Force < stroke[i - 1].Force)
                {
                    // A drop before the force first reaches the minimum is the entry spike falling back.
                    entrySpike |= i < reachedMin;
                    pressureDip |= p.Distance > settings.PressureDipExclusionStart && p.Distance < travel - settings.PressureDipExclusionEnd;
                }
                dropoff |= reachedMin >= 0 && i > reachedMin && p.Force < minForce;
                distanceVariation |= p.Distance < furthest - settings.DistanceVariationAmount;
                highestForce = Math.Max(highestForce, p.Force);
                furthest = Math.Max(furthest, p.Distance);
            }

            if (settings.DetectAbnormalMounts && (travel <= 0 || highestForce <= 0)) return MisfitCode.AbnormalMount;
            if (settings.DetectBuildForceTo75Percent && mountingForce < 0.75f * minForce) return MisfitCode.BuildForceTo75Percent;
            if (settings.DetectDropoffAfterMinForce && dropoff) return MisfitCode.DropoffAfterMinForce;
            if (settings.DetectEntrySpike && entrySpike) return MisfitCode.EntrySpike;
            if (settings.DetectHighDistance && travel > settings.HighDistanceValue) return MisfitCode.HighDistance;
            if (settings.DetectLowDistance && travel < settings.LowDistanceValue) return MisfitCode.LowDistance;
            if (settings.DetectHighLowForce && mountingForce > maxForce) return MisfitCode.HighForce;
            if (settings.DetectHighLowForce && mountingForce < minForce) return MisfitCode.LowForce;
            if (settings.DetectPressureDip && pressureDip) return MisfitCode.PressureDip;
            // The template is asked even when its check is off: it logs what it would flag.
            if (template != null && template.IsTemplateMisfit(data, settings.DetectTemplateMisfit) && settings.DetectTemplateMisfit) return MisfitCode.TemplateMisfit;
            if (settings.DetectDistanceVariation && distanceVariation) return MisfitCode.DistanceVariation;
            float spikeHeight = peak.Force - mountingForce;
            // Without a slope setpoint no spike is looked for, so its height is not judged.
            if (settings.DetectSpike && settings.SpikeDetectionSlopeSetpoint != null && (spikeHeight < settings.MinimumSpikeForce || spikeHeight > settings.MaximumSpikeForce)) return MisfitCode.Spike;
            return MisfitCode.None;
        }

        /// <summary>
        /// The mean slope (force per distance) of up to <paramref name="slopes"/> segments ending at
        /// point <paramref name="end"/>.
        /// </summary>
        private static double AverageSlope(DataPointList data, int end, int slopes)
        {
            int first = Math.Max(1, end - slopes + 1);
            double sum = 0;
            for (int i = first; i <= end; i++)
            {
                double distance = data[i].Distance - data[i - 1].Distance;
                double force = data[i].Force - data[i - 1].Force;
                // Force rising with no travel is the vertical line of a spike.
                sum += distance > 0 ? force / distance : force > 0 ? double.PositiveInfinity : 0;
            }
            return sum / (end - first + 1);
        }
    }
}
