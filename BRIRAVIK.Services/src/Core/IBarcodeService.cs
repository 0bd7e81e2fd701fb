using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Barcode definitions and scanners.
    /// </summary>
    public interface IBarcodeService
    {
        IEnumerable<PocoBarcodeDefinition> BarcodeDefinitions();
        IEnumerable<PocoBarcodeScanner> BarcodeScanners(string aarShopCode, short machineNumber);
        /// <summary>
        /// Removes a scanner by shop, machine and name, the same keys AddBarcodeScanner takes.
        /// </summary>
        bool RemoveBarcodeScanner(string shopCode, short machineNumber, string name);
        bool AddBarcodeScanner(string shopCode, short machineNumber, string name, string interfaceType, string parameters);
        /// <summary>
        /// Returns void, so unlike the other writes it gives no success flag. Failures surface only
        /// as exceptions.
        /// </summary>
        void SaveBarcodeDefinition(string name, string type, string definition, Guid? id);
        bool RemoveBarcodeDefinition(Guid id);
    }
}
