using System.Linq;
using BRIRAVIK.PressRecording.Converters;
using BRIRAVIK.Services.ViewModels;
using LORRANIA.Charts;
using Xunit;

namespace BRIRAVIK.PressRecording.Tests
{
    /// <summary>
    /// MisfitHelper.MisfitSettings is static: the tests run one after another.
    /// </summary>
    public class MisfitDetectionTests
    {
        /// <summary>
        /// A recorded curve in the byte form of a mount's chart data: points (distance, force)
        /// 100 ms apart.
        /// </summary>
        private static byte[] Recorded(params float[] distanceForce)
        {
            var recorded = new DataPointList();
            for (int i = 0; i < distanceForce.Length; i += 2)
                recorded.Add(distanceForce[i], distanceForce[i + 1], 50 * (i + 2));
            return recorded.ToByteArray();
        }

        /// <summary>
        /// Round-tripped through bytes, as a mount's chart data is read.
        /// </summary>
        private static DataPointList Curve(params float[] distanceForce) => new DataPointList(Recorded(distanceForce));

        /// <summary>Force 5 per unit of travel up to 200.</summary>
        private static float[] Gradual(int from = 10) =>
            Enumerable.Range(from / 10, 21 - from / 10).SelectMany(i => new[] { 10f * i, 50f * i }).ToArray();

        [Theory]
        [InlineData("En13260Template", "200,700,1000,30,25")]
        [InlineData("AarWheelTemplate", "30")]
        public void ACurveLeavingTheTemplateIsATemplateMisfit(string templateType, string templateSettings)
        {
            var configuration = new ComponentConfiguration();
            configuration.RecordingSettings["TemplateType"] = templateType;
            configuration.RecordingSettings["TemplateSettings"] = templateSettings;
            // The settings are static, so each test sets all of them anew.
            MisfitHelper.MisfitSettings = new MisfitSettings { DetectTemplateMisfit = true };
            var inside = Curve(Gradual());
            // Index 31 is the force of the 16th point, (160, 800).
            var leaving = Curve(Gradual().Select((v, i) => i == 31 ? 1450f : v).ToArray()); // force 1450 at 160

            ITemplate template = Template.GetTemplate(configuration.RecordingSettings, null, inside.Max(p => p.Distance), 600, 1200);
            Assert.True(MisfitHelper.HasMisfits(leaving, template, 600, 1200, out var misfit));
            Assert.Equal(MisfitCode.TemplateMisfit, misfit);
            Assert.False(MisfitHelper.HasMisfits(inside, template, 600, 1200, out misfit));
            Assert.Equal(MisfitCode.None, misfit);

            MisfitHelper.MisfitSettings.DetectTemplateMisfit = false;
            Assert.False(MisfitHelper.HasMisfits(leaving, template, 600, 1200, out misfit));
        }

        [Fact]
        public void TheMountingForceIsTakenWhereTheEndSpikeStarts()
        {
            // Gradual to (160, 800), then the press stops and the force rises to 1100.
            var curve = Curve(Gradual().Take(32).Concat(new[] { 160f, 900, 160, 1000, 160, 1100 }).ToArray());
            MisfitHelper.MisfitSettings = new MisfitSettings
            {
                DetectHighLowForce = true, DetectSpike = true, MinimumSpikeForce = 100, MaximumSpikeForce = 250,
                SpikeDetectionSlopeSetpoint = 50, SpikeDetectionSlopesToAverage = 2
            };

            Assert.Equal(800f, MisfitHelper.GetSpikeBase(curve).Force);
            Assert.True(MisfitHelper.HasMisfits(curve, null, 700, 900, out var misfit));
            Assert.Equal(MisfitCode.Spike, misfit); // a rise of 300

            MisfitHelper.MisfitSettings.SpikeDetectionSlopeSetpoint = null;
            // With no slope setpoint, no spike is looked for.
            Assert.Null(MisfitHelper.GetSpikeBase(curve));
            Assert.True(MisfitHelper.HasMisfits(curve, null, 700, 900, out misfit));
            Assert.Equal(MisfitCode.HighForce, misfit); // the peak, 1100, is the mounting force
            MisfitHelper.MisfitSettings.DetectHighLowForce = false;
            Assert.False(MisfitHelper.HasMisfits(curve, null, 700, 900, out misfit)); // no spike looked for
        }

        [Fact]
        public void DropsOfForceAreToldApartByWhereTheyFall()
        {
            // An entry spike (300 at 10, back to 100 at 20), the minimum 700 reached at 140, a
            // dropoff to 650 at 170, then 900 at 180.
            var curve = Curve(new[] { 10f, 300, 20, 100 }.Concat(Gradual(30).Take(26))
                .Concat(new[] { 170f, 650, 180, 900 }).ToArray());
            MisfitHelper.MisfitSettings = new MisfitSettings { DetectDropoffAfterMinForce = true };
            Assert.True(MisfitHelper.HasMisfits(curve, null, 700, 1000, out var misfit));
            Assert.Equal(MisfitCode.DropoffAfterMinForce, misfit);

            MisfitHelper.MisfitSettings = new MisfitSettings { DetectEntrySpike = true };
            Assert.True(MisfitHelper.HasMisfits(curve, null, 700, 1000, out misfit));
            Assert.Equal(MisfitCode.EntrySpike, misfit);

            MisfitHelper.MisfitSettings = new MisfitSettings { DetectPressureDip = true, PressureDipExclusionStart = 25 };
            Assert.True(MisfitHelper.HasMisfits(curve, null, 700, 1000, out misfit));
            Assert.Equal(MisfitCode.PressureDip, misfit);
            MisfitHelper.MisfitSettings = new MisfitSettings { DetectPressureDip = true, PressureDipExclusionStart = 25, PressureDipExclusionEnd = 15 };
            Assert.False(MisfitHelper.HasMisfits(curve, null, 700, 1000, out misfit));
        }

        [WpfFact]
        public void AverageVelocityRunsUpToTheSpikeBase()
        {
            // 0.5 of travel per 100 ms, then a spike at the end of travel.
            var motion = Enumerable.Range(1, 10).SelectMany(i => new[] { 0.5f * i, 100f * i });
            var chartData = Recorded(motion.Concat(new[] { 5f, 1100, 5, 1300, 5, 1500 }).ToArray());
            // Only the slope setpoint is set, which the spike base needs.
            MisfitHelper.MisfitSettings = new MisfitSettings { SpikeDetectionSlopeSetpoint = 1000 };

            var velocity = new AverageVelocityConverter().Convert(chartData, typeof(object), null, null);

            Assert.Equal(5.0, (float)velocity, 3); // per second
        }
    }
}
