using System.IO;
using System.Linq;
using LORRANIA.Charts;
using Xunit;

namespace LORRANIA.Charts.Tests
{
    public class DataPointListTests
    {
        [Fact]
        public void MountDataRoundTripsThroughItsByteForm()
        {
            // Add takes distance, force and time, in that order.
            var recorded = new DataPointList();
            recorded.Add(0.5, 10.25, 100);
            recorded.Add(1.5, 42.5, 200);
            recorded.Add(3.25, 80, 350);

            byte[] bytes = recorded.ToByteArray();
            var loaded = new DataPointList(bytes);

            // 8 header bytes plus 12 bytes per point: 8 + 3 * 12 = 44.
            Assert.Equal(8 + 3 * 12, bytes.Length);
            // Loading frames the curve with a start point at the origin and a closing point of
            // force 0 at the largest distance and time.
            Assert.Equal(new[] { "0/0/0", "0.5/10.25/100", "1.5/42.5/200", "3.25/80/350", "3.25/0/350" },
                loaded.Select(p => $"{p.Distance}/{p.Force}/{p.Time}"));
        }

        [Fact]
        public void FromByteArrayReadsTheShortFormatAndRejectsATruncatedPoint()
        {
            var shortForm = new MemoryStream();
            using (var writer = new BinaryWriter(shortForm))
            {
                // The first int is the count of points, 2.
                writer.Write(2);
                writer.Write(0);
                // Each point is stored as force then distance: 250 gives 2.5 and 1500 gives 1.5;
                // 1000 gives 10 and 3000 gives 3.
                foreach (short value in new short[] { 250, 1500, 1000, 3000 })
                    writer.Write(value);
            }
            var list = new DataPointList(shortForm.ToArray());
            // Force is stored in hundredths and distance in thousandths, force first.
            Assert.Equal(new[] { "0/0", "1.5/2.5", "3/10", "3/0" }, list.Select(p => $"{p.Distance}/{p.Force}"));

            var recorded = new DataPointList();
            recorded.Add(1, 2, 3);
            // The four extra bytes are fewer than a 12-byte point, so the read fails.
            byte[] truncated = recorded.ToByteArray().Concat(new byte[4]).ToArray();
            Assert.False(list.FromByteArray(truncated));
            // A failed read keeps the points read before it and the start point, but no closing
            // point.
            Assert.Equal(new[] { "0/0/0", "1/2/3" }, list.Select(p => $"{p.Distance}/{p.Force}/{p.Time}"));
            // Null gives false and leaves the list empty.
            Assert.False(list.FromByteArray(null));
            Assert.Empty(list);
        }
    }
}
