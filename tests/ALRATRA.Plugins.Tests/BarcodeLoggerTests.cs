using System;
using System.IO;
using Xunit;

namespace ALRATRA.Plugins.Tests
{
    public class BarcodeLoggerTests
    {
        [Fact]
        public void A_modification_appends_a_row_under_one_header()
        {
            string previous = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The CSV is written to the current directory, which is process-wide, so the test
                // changes it and restores it in finally.
                Directory.SetCurrentDirectory(folder);
                BarcodeLogger.BarcodeModified("RegexModifier", "Dock scanner", "Code128", "AB12", "AB-12");
                BarcodeLogger.BarcodeModified("RegexModifier", "Dock scanner", "QR", "X9", "X-9");

                string[] lines = File.ReadAllLines(Path.Combine(folder, "Barcode Modifications.csv"));
                // The header is written only when the file is made, so two calls give three lines.
                Assert.Equal(3, lines.Length);
                Assert.Equal("Timestamp,ModifierName,Scanner Name,Symbology,Original Data,Modified Data", lines[0]);
                // The first column is a timestamp, hence EndsWith.
                Assert.EndsWith(",RegexModifier,Dock scanner,Code128,AB12,AB-12", lines[1]);
                Assert.EndsWith(",RegexModifier,Dock scanner,QR,X9,X-9", lines[2]);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }
    }
}
