/*
 * Holds a named calibration instruction for a numeric transducer type. It carries XAML content,
 * creation and modification details, an Attachment string and a linked File.
 */
using System;
namespace BRIRAVIK.Data
{
    public class CalibrationInstruction
    {
        public string Name { get; set; }
        public short TransducerType { get; set; }
        public string XamlData { get; set; }
        public System.DateTimeOffset CreationDate { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string Attachment { get; set; }

        public virtual File File { get; set; }
    }
}
