namespace BRIRAVIK.PressRecording
{
    /// <summary>
    /// Which checks misfit detection runs and their limits: the recording settings of a mounted
    /// position (the Detect* keys and their values). Distances and forces are in the units of the
    /// recorded curve.
    /// </summary>
    public class MisfitSettings
    {
        public bool DetectAbnormalMounts { get; set; }

        public bool DetectBuildForceTo75Percent { get; set; }

        public bool DetectDropoffAfterMinForce { get; set; }

        public bool DetectEntrySpike { get; set; }

        public bool DetectHighDistance { get; set; }

        public double HighDistanceValue { get; set; }

        public bool DetectLowDistance { get; set; }

        public double LowDistanceValue { get; set; }

        public bool DetectHighLowForce { get; set; }

        public bool DetectPressureDip { get; set; }

        /// <summary>
        /// The travel from the start in which a drop of force is an entry spike, not a dip.
        /// </summary>
        public double PressureDipExclusionStart { get; set; }

        /// <summary>
        /// The travel before the end of the stroke in which a drop of force is not a dip.
        /// </summary>
        public double PressureDipExclusionEnd { get; set; }

        public bool DetectTemplateMisfit { get; set; }

        public bool DetectDistanceVariation { get; set; }

        /// <summary>
        /// How far the travel may go back before it is a misfit.
        /// </summary>
        public double DistanceVariationAmount { get; set; }

        public bool DetectSpike { get; set; }

        /// <summary>
        /// The least and most rise of force in the end spike (peak force less the spike base's).
        /// </summary>
        public double MinimumSpikeForce { get; set; }

        public double MaximumSpikeForce { get; set; }

        /// <summary>
        /// The slope (force per distance) from which the end of the curve is a spike; null: no
        /// spike is looked for.
        /// </summary>
        public double? SpikeDetectionSlopeSetpoint { get; set; }

        /// <summary>
        /// How many successive slopes are averaged when looking for the spike.
        /// </summary>
        public double SpikeDetectionSlopesToAverage { get; set; } = 2.0;
    }
}
