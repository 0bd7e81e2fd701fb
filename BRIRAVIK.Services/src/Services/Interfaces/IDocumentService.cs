using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Documents and their machines.
    /// </summary>
    public interface IDocumentService
    {
        bool IsDocumentsFeatureInstalled();
        DocumentViewModel GetDocument(int id);
        List<DocumentViewModel> GetDocuments();
        int GetMaxDocumentLicenses();
        /// <summary>
        /// A machine is identified by shop code and machine number together.
        /// </summary>
        List<DocumentViewModel> GetDocuments(string aarShopCode, short machineNumber);
        List<MachineDocumentViewModel> GetMachineDocuments(string aarShopCode);
        void Remove(DocumentViewModel doc);
        void Save(DocumentViewModel doc);
        /// <summary>
        /// Takes the machines as a list and the document once.
        /// </summary>
        void SaveDocumentInMachine(List<DocumentMachineSelector> machines, DocumentViewModel document);
        List<string> GetCategories();
    }
}
