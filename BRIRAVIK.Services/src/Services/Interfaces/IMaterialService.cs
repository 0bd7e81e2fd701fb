using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Materials (part numbers) and the materials used on components.
    /// </summary>
    public interface IMaterialService
    {
        bool IsMaterialsFeatureInstalled();
        /// <summary>
        /// The id is nullable here, though IsDiscontinued and RemoveMaterial take a plain int.
        /// </summary>
        MaterialsViewModel GetMaterial(int? id);
        MaterialsViewModel GetMaterial(string partNumber);
        List<MaterialsViewModel> GetMaterials();
        List<MaterialsViewModel> GetMaterials(string componentTypeName);
        /// <summary>
        /// By component Guid this returns ComponentMaterialsViewModel, not MaterialsViewModel.
        /// </summary>
        List<ComponentMaterialsViewModel> GetMaterials(Guid componentId);
        List<ComponentMaterialsViewModel> GetMaterialsByTransaction(Guid transactionId);
        bool IsDiscontinued(int id);
        bool IsDiscontinued(string partNumber);
        /// <summary>
        /// Save and remove report their outcome as a bool.
        /// </summary>
        bool SaveMaterial(MaterialsViewModel materialVm);
        bool SaveMaterials(IEnumerable<MaterialsViewModel> materials);
        bool RemoveMaterial(int materialId);
    }
}
