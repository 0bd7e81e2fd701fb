/*
 * Reads and writes materials and their links to component types, opening a fresh database context
 * for each call and mapping rows to view models in which missing numbers and flags become zero or
 * false. Lookups return null or an empty list when nothing matches. The save methods catch any
 * exception, log it and report false; the remove method does the same and also returns false for
 * an unknown id. Saving finds an existing row by id, then by part number ignoring case, before
 * adding a new one, and then brings the material's component-type links in line with the view
 * model. The only state kept between calls is the cached answer to whether the materials tables
 * exist.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Security;
using ALRATRA.Logging;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    //--------------------------------------------------------------
    public class DbMaterialService : IMaterialService
    {
        /// <summary>
        /// Null until a check finishes, then holds that check's result for the life of this
        /// instance.
        /// </summary>
        private bool? _materialsFeatureInstalled;

        public bool IsMaterialsFeatureInstalled()
        {
            if (!_materialsFeatureInstalled.HasValue)
            {
                using (var entities = Database.getEntities())
                {
                    // The query results are thrown away; only whether each query runs without an
                    // exception matters. Any failure, not only a missing table, is recorded as
                    // false and is never retried on this instance.
                    try
                    {
                        // on any database other than the latest, these tables will not exist
                        var anything = entities.ComponentMaterials.Any(m => m.TransactionId == Guid.Empty);
                        anything = entities.Materials.Any();
                        anything = entities.ComponentTypeMaterials.Any();
                        _materialsFeatureInstalled = true;
                    }
                    catch
                    {
                        _materialsFeatureInstalled = false;
                    }
                }
            }
            return _materialsFeatureInstalled.GetValueOrDefault();
        }

        //------------------------------------------------------
		public MaterialsViewModel GetMaterial(int? id)
		{
			// A null id returns null without opening a context.
			if (id == null)
				return null;

			using (LORRANIA6Entities entities = Database.getEntities())
			{
				Material dbMaterial = entities.Materials.FirstOrDefault(m => (m.Id == id));
				if (dbMaterial == null)
					return null;

				MaterialsViewModel material = new MaterialsViewModel();
                material.PartNumber = dbMaterial.PartNumber;
                // Component type names come from a second query on the link table, run while the
                // context is still open.
                material.ComponentTypeNames = entities.ComponentTypeMaterials.Where(c => c.MaterialId == dbMaterial.Id).Select(m => m.ComponentType).ToList();
                // A missing quantity, flag or price in the row becomes 0 or false in the view
                // model.
                material.Quantity = dbMaterial.Quantity.GetValueOrDefault();
                material.Discontinue = dbMaterial.Discontinue.GetValueOrDefault();
                material.Description = dbMaterial.Description;
                material.UnitPrice = dbMaterial.UnitPrice.GetValueOrDefault();
                material.Id = dbMaterial.Id;
				return material;
			}
		}
		//------------------------------------------------------
		public MaterialsViewModel GetMaterial(string partNumber)
		{
			// Null, empty or whitespace part numbers return null without a query. Otherwise the
			// part number must match as stored, and if several rows share it, the first row the
			// query returns is used.
			if (string.IsNullOrWhiteSpace(partNumber))
				return null;

			using (LORRANIA6Entities entities = Database.getEntities())
			{
				Material dbMaterial = entities.Materials.FirstOrDefault(m => (m.PartNumber == partNumber));
				if (dbMaterial == null)
					return null;

				MaterialsViewModel material = new MaterialsViewModel();
                material.PartNumber = dbMaterial.PartNumber;
                material.ComponentTypeNames = entities.ComponentTypeMaterials.Where(c => c.MaterialId == dbMaterial.Id).Select(m => m.ComponentType).ToList();
                material.Quantity = dbMaterial.Quantity.GetValueOrDefault();
				material.Discontinue = dbMaterial.Discontinue.GetValueOrDefault();
				material.Description = dbMaterial.Description;
				material.UnitPrice = dbMaterial.UnitPrice.GetValueOrDefault();
				material.Id = dbMaterial.Id;
				return material;
			}
		}
		//------------------------------------------------------
		public List<MaterialsViewModel> GetMaterials()
        {
            using (LORRANIA6Entities entities = Database.getEntities())
            {
                // The whole projection, including the ?? defaults and the nested list of component
                // type names, is built into the query and runs at ToList, inside the using block
                // while the context is still open.
                var items = entities.Materials.Select(dbMaterial => new MaterialsViewModel
                {
                    Discontinue = dbMaterial.Discontinue ?? false,
                    Description = dbMaterial.Description,
                    Id = dbMaterial.Id,
                    PartNumber = dbMaterial.PartNumber,
                    Quantity = dbMaterial.Quantity ?? 0,
                    UnitPrice = dbMaterial.UnitPrice ?? 0,
                    ComponentTypeNames = dbMaterial.ComponentTypeMaterials.Select(m => m.ComponentType).ToList<string>()
                }).ToList<MaterialsViewModel>();
                return items;
            }
        }

		//------------------------------------------------------
		public List<MaterialsViewModel> GetMaterials(string componentTypeName)
		{
			using (LORRANIA6Entities entities = Database.getEntities())
			{
                // Keeps materials with no component types at all, plus those linked to the given
                // type. A null name matches any linked material, so every material is returned.
                // For example, a material linked to A and B is kept for B and dropped for C, while
                // an unlinked material is kept either way.
                var items = entities.Materials.Where(m => (m.ComponentTypeMaterials.Count() == 0) || 
                    m.ComponentTypeMaterials.Any(c => componentTypeName == null || c.ComponentType == componentTypeName)).Select(dbMaterial => new MaterialsViewModel
                {
                    Discontinue = dbMaterial.Discontinue ?? false,
                    Description = dbMaterial.Description,
                    Id = dbMaterial.Id,
                    PartNumber = dbMaterial.PartNumber,
                    Quantity = dbMaterial.Quantity ?? 0,
                    UnitPrice = dbMaterial.UnitPrice ?? 0,
                    ComponentTypeNames = dbMaterial.ComponentTypeMaterials.Select(m => m.ComponentType).ToList<string>()
                }).ToList<MaterialsViewModel>();
                return items;
            }
		}

        //------------------------------------------------------
        public List<ComponentMaterialsViewModel> GetMaterials(Guid componentId)
        {
            using (LORRANIA6Entities entities = Database.getEntities())
            {
                // Each row is one use of a material on the given component. Part number,
                // description and type are read through its Material and Component links, and an
                // unknown component gives an empty list.
                var items = entities.ComponentMaterials.Where(m => m.ComponentId == componentId).Select(dbMaterial => new ComponentMaterialsViewModel
                {
                    Id = dbMaterial.Id,
                    PartNumber = dbMaterial.Material.PartNumber,
                    Description = dbMaterial.Material.Description,
                    MaterialId = dbMaterial.Material.Id,
                    Quantity = dbMaterial.Quantity,
                    ComponentId = dbMaterial.ComponentId,
                    ComponentType = dbMaterial.Component.ComponentTypeName,
                    TransactionId = dbMaterial.TransactionId
                }).ToList();
                return items;
            }
        }

        //------------------------------------------------------
        public List<ComponentMaterialsViewModel> GetMaterialsByTransaction(Guid transactionId)
        {
            using (LORRANIA6Entities entities = Database.getEntities())
            {
                // Same projection as the lookup by component, filtered by transaction id instead,
                // so the list may span several components.
                var items = entities.ComponentMaterials.Where(m => m.TransactionId == transactionId).Select(dbMaterial => new ComponentMaterialsViewModel
                {
                    Id = dbMaterial.Id,
                    PartNumber = dbMaterial.Material.PartNumber,
                    Description = dbMaterial.Material.Description,
                    MaterialId = dbMaterial.Material.Id,
                    Quantity = dbMaterial.Quantity,
                    ComponentId = dbMaterial.ComponentId,
                    ComponentType = dbMaterial.Component.ComponentTypeName,
                    TransactionId = dbMaterial.TransactionId
                }).ToList();
                return items;
            }
        }

        //------------------------------------------------------
        public bool IsDiscontinued(int id)
		{
			using (LORRANIA6Entities entities = Database.getEntities())
			{
				// An unknown id gives null through ?., and GetValueOrDefault(true) treats that,
				// like a row whose flag is null, as discontinued. For example, if no row has id 7,
				// IsDiscontinued(7) returns true.
				var discontinued = entities.Materials.FirstOrDefault(m => m.Id == id)?.Discontinue;
                return discontinued.GetValueOrDefault(true);
			}
		}

		//------------------------------------------------------
		public bool IsDiscontinued(string partNumber)
		{
			using (LORRANIA6Entities entities = Database.getEntities())
			{
				// Same rule by part number: a missing row or a null flag reads as discontinued.
				var discontinued = entities.Materials.FirstOrDefault(m => m.PartNumber == partNumber)?.Discontinue;
				return discontinued.GetValueOrDefault(true);
			}
		}

		//------------------------------------------------------
		public bool SaveMaterial(MaterialsViewModel materialVm)
		{
            try
            {
                using (LORRANIA6Entities entities = Database.getEntities())
                {
                    // Matches on either the id or a case-insensitive part number, so a new item
                    // whose part number already exists updates that row instead of adding a
                    // duplicate. A row matching the id is used before any part-number match.
                    // PartNumber must not be null here, or the comparison throws and the save
                    // returns false.
                    var dbMaterial = entities.Materials.FirstOrDefault(m => m.Id == materialVm.Id)
                        ?? entities.Materials.FirstOrDefault(m => m.PartNumber.ToLower().Equals(materialVm.PartNumber.ToLower()));
                    if (dbMaterial == null)
                    {
                        // The new row joins the set before its fields are filled; nothing is
                        // written until SaveChanges.
                        dbMaterial = new Material();
                        entities.Materials.Add(dbMaterial);
                    }
                    
                    // Every field is overwritten from the view model, including the part number,
                    // so a row found by part number takes the view model's casing.
                    dbMaterial.PartNumber = materialVm.PartNumber;
                    dbMaterial.Discontinue = materialVm.Discontinue;
                    dbMaterial.UnitPrice = materialVm.UnitPrice;
                    dbMaterial.Description = materialVm.Description;
                    dbMaterial.Quantity = materialVm.Quantity;

                    // With no links yet, one link is added for each name in the view model, and
                    // duplicate names each become their own link. A null ComponentTypeNames throws
                    // in either branch, and the save then returns false.
                    if (!dbMaterial.ComponentTypeMaterials.Any())
                    {
                        //  There are no existing component-material relationships, so we add new ones for those assigned
                        foreach (var typeName in materialVm.ComponentTypeNames)
                        {
                            entities.ComponentTypeMaterials.Add(new ComponentTypeMaterial
                            {
                                Material = dbMaterial,
                                ComponentType = typeName
                            });
                        }
                    }
                    else
                    {
                        //  A material may have several component types, so existing 
                        //  relationships may need to be added AND removed

                        //  First, we remove relationships that don't apply anymore
                        var dbRelationships = entities.ComponentTypeMaterials.Where(c => c.MaterialId == dbMaterial.Id);
                        foreach (var dbComponentMaterial in dbRelationships)
                        {
                            // Names are compared with ordinal, case-sensitive string.Equals, so a
                            // link whose type differs from a view model name only in case is
                            // removed.
                            if (materialVm.ComponentTypeNames.Any(m => string.Equals(dbComponentMaterial.ComponentType, m)))
                            {
                                continue;
                            }
                            entities.ComponentTypeMaterials.Remove(dbComponentMaterial);
                        }

                        //  Afterwards, we add the ones that we need to add
                        foreach (var componentTypeName in materialVm.ComponentTypeNames)
                        {
                            // Skips names that already have a link on the material, so kept links
                            // are not added twice.
                            if (dbMaterial.ComponentTypeMaterials.Any(m => componentTypeName == m.ComponentType))
                            {
                                continue;
                            }

                            entities.ComponentTypeMaterials.Add(new ComponentTypeMaterial
                            {
                                Material = dbMaterial,
                                ComponentType = componentTypeName
                            });
                        }
                    }

                    // All field changes, removals and additions are written by this one call,
                    // which passes the current user name. An exception here or earlier is logged
                    // and turns into false.
                    entities.SaveChanges(CurrentUser.Username);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
            return true;
		}

		//------------------------------------------------------
		public bool SaveMaterials(IEnumerable<MaterialsViewModel> materials)
		{
			try
			{
				using (LORRANIA6Entities entities = Database.getEntities())
				{
					// All items share one context and are written by the single SaveChanges after
					// the loop, so an exception on any item means this method reaches no save at
					// all.
					foreach (var materialVm in materials)
					{
						// A row matching the id is used before any case-insensitive part-number
						// match.
						var dbMaterial = entities.Materials.FirstOrDefault(m => m.Id == materialVm.Id)
							?? entities.Materials.FirstOrDefault(m => m.PartNumber.ToLower().Equals(materialVm.PartNumber.ToLower()));
						if (dbMaterial == null)
						{
							dbMaterial = new Material();
							entities.Materials.Add(dbMaterial);
						}

						dbMaterial.PartNumber = materialVm.PartNumber;
                        dbMaterial.Discontinue = materialVm.Discontinue;
                        dbMaterial.UnitPrice = materialVm.UnitPrice;
                        dbMaterial.Description = materialVm.Description;
                        dbMaterial.Quantity = materialVm.Quantity;
                        // Unlike SaveMaterial, links are not compared: the collection is emptied
                        // and then rebuilt from the view model's names.
                        dbMaterial.ComponentTypeMaterials.Clear();

                        foreach (var componentTypeName in materialVm.ComponentTypeNames)
                        {
                            dbMaterial.ComponentTypeMaterials.Add(new ComponentTypeMaterial
                            {
                                Material = dbMaterial,
                                ComponentType = componentTypeName
                            });
                        }
                        
                    }
					entities.SaveChanges(CurrentUser.Username);
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e, "Failed to save list of materials");
                return false;
			}
			return true;
		}

		//------------------------------------------------------
		public bool RemoveMaterial(int materialId)
		{
			try
			{
				using (LORRANIA6Entities entities = Database.getEntities())
				{
					var dbMaterial = entities.Materials.FirstOrDefault(m => m.Id == materialId);
                    // An unknown id returns false without logging, the same result a failed delete
                    // gives.
                    if (dbMaterial == null)
                    {
                        return false;
                    }
                    // ToList takes a copy because removing links can change the collection being
                    // looped over. Links are removed first and the material after them, and one
                    // SaveChanges writes both.
                    foreach(var dbRelationship in dbMaterial.ComponentTypeMaterials.ToList())
                    {
                        entities.ComponentTypeMaterials.Remove(dbRelationship);
                    }
                    entities.Materials.Remove(dbMaterial);
					entities.SaveChanges(CurrentUser.Username);
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				return false;
			}
			return true;
		}
	}
}
