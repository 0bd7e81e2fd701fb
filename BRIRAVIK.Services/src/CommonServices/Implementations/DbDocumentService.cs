/*
 * Reads and writes document records, and their links to shop machines, through a new database
 * context opened for each call. Document listings are capped by a limit derived from the shop's
 * access licences, which GetMaxDocumentLicenses resolves through the service locator. Save and
 * SaveDocumentInMachine edit the document-machine association, and Remove clears it before
 * deleting the document. Each writing method makes one SaveChanges call at its end, so its changes
 * are persisted together.
 */
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public class DbDocumentService : IDocumentService
    {
        /// <summary>
        /// Shop code fixed at construction; it is used only to look up the licence count.
        /// </summary>
        private string _shopCode;
        /// <summary>
        /// Cached probe result, where null means the check has not run yet; once set it is kept for
        /// the life of this instance.
        /// </summary>
        private bool? _documentFeatureInstalled;

        public const int MinimumLicenseCount = 3;

        public DbDocumentService(string shopCode)
        {
            _shopCode = shopCode;
        }

        /// <summary>
        /// Returns whether the documents feature is available, running the probe query only on the
        /// first call.
        /// </summary>
        public bool IsDocumentsFeatureInstalled()
        {
            if (!_documentFeatureInstalled.HasValue)
            {
                using (var ctx = Database.getEntities())
                {
                    try
                    {
                        // The query result is ignored; the call only tests whether the Documents
                        // table and its Machines relation can be queried at all.
                        var x = ctx.Documents.FirstOrDefault(d => d.Machines.Any());
                        _documentFeatureInstalled = true;
                    }
                    catch
                    {
                        // Any exception raised by the probe is taken to mean the feature is
                        // missing, and that answer is cached as well.
                        _documentFeatureInstalled = false;
                    }
                }
            }

            return _documentFeatureInstalled.Value;
        }

        /// <summary>
        /// Returns null when no document has the given id.
        /// </summary>
        public DocumentViewModel GetDocument(int id)
        {
            using (var ctx = Database.getEntities())
            {
                var doc = ctx.Documents
                          .Where(d => d.ID == id)
                          .Select(d => new DocumentViewModel
                              {
                                  Id = d.ID,
                                  Name = d.Name,
                                  Category = d.Category,
                                  Path = d.Path,
                                  UpdatedBy = d.UpdatedBy,
                                  LastUpdated = d.LastUpdated
                              }
                            )
                          .FirstOrDefault();
                return doc;
            }

        }

        /// <summary>
        /// Returns at most GetMaxDocumentLicenses documents, projected to view models in the
        /// database query.
        /// </summary>
        public List<DocumentViewModel> GetDocuments()
        {
            using (var ctx = Database.getEntities())
            {
                var licenseCount = GetMaxDocumentLicenses();

                var docs = ctx.Documents.Take(licenseCount)
                                        .Select(d => new DocumentViewModel
                                        {
                                            Id = d.ID,
                                            Name = d.Name,
                                            Category = d.Category,
                                            Path = d.Path,
                                            UpdatedBy = d.UpdatedBy,
                                            LastUpdated = d.LastUpdated
                                        }
                                        );
                // The list is materialised here, before the context is disposed at the end of the
                // using block.
                return docs.ToList();
            }
        }

        /// <summary>
        /// Maps the ShopAccess licence count for this shop to a document cap. For example, 1
        /// becomes 3, 5 stays 5, and -1 becomes int.MaxValue.
        /// </summary>
        public int GetMaxDocumentLicenses()
        {
            var licenseSvc = ServiceLocator.Instance.GetService<ILicenseService>();
            var licenseCount = licenseSvc.MaxLicensesAvailable(BRIRAVIK.Data.LicenseType.ShopAccess, _shopCode, 0);
            
            // This check has to come before the minimum check, or -1 would be raised to 3 instead
            // of meaning no limit.
            if (licenseCount == -1) return int.MaxValue; //no hi ha màxim de llicències
            if (licenseCount < MinimumLicenseCount) return MinimumLicenseCount; //establir el mínim a Minimum Licens Count

            return licenseCount;
        }

        /// <summary>
        /// Returns the licence-capped documents linked to the single machine matching both the shop
        /// code and the machine number.
        /// </summary>
        public List<DocumentViewModel> GetDocuments(string aarShopCode, short machineNumber)
        {
            using (var ctx = Database.getEntities())
            {
                var licenseCount = GetMaxDocumentLicenses();

                var docs = ctx.Machines.FirstOrDefault(m => m.AARShopCode == aarShopCode && m.MachineNumber == machineNumber).Documents.Take(licenseCount)
                                        .Select(d => new DocumentViewModel
                                        {
                                            Id = d.ID,
                                            Name = d.Name,
                                            Category = d.Category,
                                            Path = d.Path,
                                            UpdatedBy = d.UpdatedBy,
                                            LastUpdated = d.LastUpdated
                                        }).ToList();
                return docs;
            }
        }

        public List<MachineDocumentViewModel> GetMachineDocuments(string aarShopCode)
        {
            using (var ctx = Database.getEntities())
            {
                // The same cap is applied to each machine separately, not to the total across all
                // machines.
                var licenseCount = GetMaxDocumentLicenses();
                var machines = ctx.Machines.Where(m => m.AARShopCode == aarShopCode);
                // The first ToList runs the query with nested per-machine document lists, so the
                // ObservableCollection wrapping below runs in memory.
                var machinesDocs = machines.Select(m => new { MachineName = m.MachineName,
                    AARShopCode = m.AARShopCode,
                    MachineNumber = m.MachineNumber,
                    Documents = m.Documents.Take(licenseCount).Select(d => new DocumentViewModel
                    {
                        Id = d.ID,
                        Name = d.Name,
                        Category = d.Category,
                        Path = d.Path,
                        UpdatedBy = d.UpdatedBy,
                        LastUpdated = d.LastUpdated
                    }).ToList() }).ToList();

                var machineDocViewModels = machinesDocs.Select(r => new MachineDocumentViewModel()
                {
                    MachineName = r.MachineName,
                    MachineNumber = r.MachineNumber,
                    AARShopCode = r.AARShopCode,
                    Documents = new System.Collections.ObjectModel.ObservableCollection<DocumentViewModel>(r.Documents)
                });

                return machineDocViewModels.ToList();
            }

        }

        /// <summary>
        /// Does nothing if the document id is not found.
        /// </summary>
        public void Remove(DocumentViewModel doc)
        {
            using (var ctx = Database.getEntities())
            {
                var dbDoc = ctx.Documents.FirstOrDefault(d => d.ID == doc.Id);
                if (dbDoc == null)
                    return;


                // Each machine returned by the shop service is matched in the database by machine
                // number alone, and any link it has to this document is dropped.
                var machines = ServiceLocator.Instance.GetService<IShopService>().GetMachines();
                foreach (var machine in machines)
                {
                    var dbMachine = ctx.Machines.FirstOrDefault(m => m.MachineNumber == machine.MachineNumber);
                    if (dbMachine?.Documents.Any(d => d.ID == dbDoc.ID) == true)
                    {
                        dbMachine?.Documents.Remove(dbDoc);
                    }
                }

                // The links are removed first, then the document is deleted, and both changes are
                // committed in one SaveChanges call.
                ctx.Documents.Remove(dbDoc);
                ctx.SaveChanges();
            }
        }

        /// <summary>
        /// Upsert: updates the stored document with the same id, or inserts a new one.
        /// </summary>
        public void Save(DocumentViewModel doc)
        {
            using (var ctx = Database.getEntities())
            {
                // A null Id never matches any row, so a view model without an id always creates a
                // new row.
                var dbDoc = ctx.Documents.FirstOrDefault(d => d.ID == doc.Id && doc.Id != default(int?));
                if (dbDoc == null)
                {
                    dbDoc = new Document();
                    ctx.Documents.Add(dbDoc);
                }

                dbDoc.Name = doc.Name;
                dbDoc.Category = doc.Category;
                dbDoc.Path = doc.Path;
                dbDoc.UpdatedBy = doc.UpdatedBy;
                dbDoc.LastUpdated = doc.LastUpdated;

                // Unlinks machines that are no longer in the view model's list, matched on shop
                // code plus machine number. The ToList snapshot lets the loop remove items from
                // the collection it is filtering.
                foreach (var machine in dbDoc.Machines.Where(m => !doc.Machines.Any(x => x.ShopCode == m.AARShopCode && x.MachineNumber == m.MachineNumber)).ToList())
                {
                    dbDoc.Machines.Remove(machine);
                }

                // Links each requested machine that is not linked yet, loading it from the context
                // by shop code and machine number.
                foreach (var machine in doc.Machines.Where(m => !dbDoc.Machines.Any(x => x.AARShopCode == m.ShopCode && x.MachineNumber == m.MachineNumber)))
                {
                    dbDoc.Machines.Add(ctx.Machines.FirstOrDefault(m => m.AARShopCode == machine.ShopCode && m.MachineNumber == machine.MachineNumber));
                }

                ctx.SaveChanges();
                doc.Id = dbDoc.ID; //ja que es tracta d'un document nou el id que en trauré em serveix per actualitzar el view model
            }
        }

        /// <summary>
        /// Applies each selector's checkbox state to the link between that machine and the
        /// document. A machine that is selected and already linked, or unselected and not linked,
        /// is left as it is.
        /// </summary>
        public void SaveDocumentInMachine(List<DocumentMachineSelector> machines, DocumentViewModel document)
        {
            using (var ctx = Database.getEntities())
            {
                var documentDb = ctx.Documents.FirstOrDefault(d => d.ID == document.Id);
                // Does nothing when the document does not exist.
                if (documentDb == null)
                    return;

                foreach (var machine in machines)
                {
                    var machineDb = ctx.Machines.FirstOrDefault(m => m.MachineNumber == machine.MachineNumber);
                    // If any selector's machine number is not found, the method returns before
                    // SaveChanges, so links changed for earlier selectors in this call are not
                    // persisted.
                    if (machineDb == null)
                        return;

                    var documentMachine = machineDb.Documents.FirstOrDefault(d => d.ID == documentDb.ID);

                    if (machine.IsSelected == false && documentMachine == null)
                    {
                        continue;
                    }
                    if (machine.IsSelected == true && documentMachine == null)
                    {
                        machineDb.Documents.Add(documentDb);
                    }
                    if (machine.IsSelected == false && documentMachine != null)
                    {
                        machineDb.Documents.Remove(documentDb);
                    }
                }

                ctx.SaveChanges();
            }
        }


        /// <summary>
        /// Distinct is part of the query, so the removal of duplicate categories happens in the
        /// database.
        /// </summary>
        public List<string> GetCategories()
        {
            using (var ctx = Database.getEntities())
            {
                var categories = ctx.Documents.Select(d => d.Category).Distinct();
                return categories.ToList();
            }
        }
    }
}
