/*
 * Pairs a barcode Definition with its Name and Type. ID has a private setter, and no code here
 * sets it.
 */
using System;
namespace BRIRAVIK.Data
{
    public class BarcodeDefinition
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Definition { get; set; }
        public System.Guid ID { get; private set; }

    }
}
