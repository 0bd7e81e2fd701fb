/*
 * Appends one CSV row per barcode change to a file in the current working directory, writing a
 * header row first if the file is missing.
 */
using System;
using System.IO;
namespace ALRATRA.Plugins {


    public static class BarcodeLogger {

        public static void BarcodeModified(string modifierName, string scannerName, string symbology, string oldData, string newData) {
            // Any exception is swallowed, so a logging failure never reaches the caller.
            try {
                var filename = $"Barcode Modifications.csv";

                if (!File.Exists(filename)) {
                    var header = $"Timestamp,ModifierName,Scanner Name,Symbology,Original Data,Modified Data{Environment.NewLine}";
                    File.WriteAllText(filename, header);
                }

                string entry = $"{DateTimeOffset.Now},{modifierName},{scannerName},{symbology},{oldData},{newData}{Environment.NewLine}";

                // The using block closes the file after each row.
                using (var output = File.AppendText(filename)) { output.Write(entry); }
            } catch (Exception) { }
        }
    }
}
