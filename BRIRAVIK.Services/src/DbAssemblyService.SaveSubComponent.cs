/*
 * Copies an edited component view model onto its Entity Framework component in a context the
 * caller supplies, and brings each child collection (WIP IDs, locations, notes, recalls, scrap,
 * mount data and reviewers) in line by removing entity rows that the view model lacks and adding
 * rows that the entity lacks. Nothing is saved here, so the caller commits the changes. The purge
 * region counts assemblies whose mount records all predate a cutoff. It then deletes old mount and
 * audit rows in one SQL batch that writes its own purge audit rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Windows;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Assembly = BRIRAVIK.Data.Assembly;
using MountData = BRIRAVIK.Data.MountData;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
		/// <summary>
		/// Finds the component by the view model's ID, or builds a new one. It applies scalar
		/// fields and collection changes in order, then returns the entity so the caller can attach
		/// or save it.
		/// </summary>
		private Component SaveSubComponent(AssemblyInspectionViewModel inspectionVm, LORRANIA6Entities db, ComponentViewModel subcomponent, AssemblyInspection dbInspection, Assembly dbAssembly)
		{
			// Paired with StopAndLog just before the return.
			Log.Timer.Start(MethodBase.GetCurrentMethod());
			// If no row has this ID, a new component is built with only its type name. The
			// assignments below fill in the rest.
			var dbComponent = db.Components.Where(x => x.ID == subcomponent.Id).FirstOrDefault()
				?? new Component { ComponentTypeName = subcomponent.ComponentType };

			dbComponent.AARShopCode = subcomponent.AarShopCode;
			dbComponent.CID = subcomponent.Cid;
			dbComponent.ComponentTypeName = subcomponent.ComponentType;
			// Left null when no customer is selected.
			dbComponent.AccountId = subcomponent.Customer?.Id;

			// The typed-in WIP ID is merged into the list before syncing, so it survives the
			// removal step below; a null WipIds list is left null and the typed-in ID is stored
			// directly after the sync.
			if (!string.IsNullOrEmpty(subcomponent.NewWipId) && (subcomponent.WipIds == null || subcomponent.WipIds.All(w => w != subcomponent.NewWipId)))
			{
				// This changes the view model's own list. For example, WipIds ["A"] with NewWipId
				// "B" becomes ["A","B"], so "B" is kept by the removal pass.
				subcomponent.WipIds?.Add(subcomponent.NewWipId);
			}
			// WIP IDs not in the view model are deleted; a null list keeps only the typed-in WIP ID.
			foreach (var wipId in dbComponent.WipIds.Where(x => subcomponent.WipIds == null ? x.WipId != subcomponent.NewWipId : subcomponent.WipIds.All(y => y != x.WipId)).ToList())
			{
				// For example, with entity IDs A and C and a view model list of A and B, C is
				// removed here and B is added below.
				dbComponent.WipIds.Remove(wipId);
			}
			if (subcomponent.WipIds != null)
			{
				// The candidates are collected before any are added, so the entity collection is
				// not changed while it is being filtered. Empty strings are skipped.
				foreach (var wipId in subcomponent.WipIds.Where(x => !string.IsNullOrEmpty(x) && dbComponent.WipIds.All(y => y.WipId != x)).ToList())
				{
					dbComponent.WipIds.Add(new ComponentWipId {Component = dbComponent, WipId = wipId});
				}
			}
			else if (!string.IsNullOrEmpty(subcomponent.NewWipId) && dbComponent.WipIds.All(y => y.WipId != subcomponent.NewWipId))
			{
				dbComponent.WipIds.Add(new ComponentWipId {Component = dbComponent, WipId = subcomponent.NewWipId});
			}

			// The open location is the row for this component that has no TimeOut yet.
			var currentLocation = dbComponent.ComponentLocations.FirstOrDefault(cl => cl.ComponentId == subcomponent.Id && cl.TimeOut == null);
			// A move is recorded when the location ID or the status differs. If both sides are
			// null, for example no open row and no new location, nothing happens.
			if(subcomponent.NewLocation?.Location?.LocationId != currentLocation?.LocationId || subcomponent.NewLocation?.Status != currentLocation?.Status)
			{
				// Closes the open row, using the view model's current-location TimeOut if one is
				// set and the present time if not.
				if (currentLocation != null) { currentLocation.TimeOut = subcomponent.CurrentLocation.TimeOut != null ? subcomponent.CurrentLocation.TimeOut.Value : DateTimeOffset.Now; }
				// A new open row is added only when a location ID was chosen. Clearing the
				// location only closes the current row.
				if (subcomponent.NewLocation?.Location?.LocationId != null) { dbComponent.ComponentLocations.Add(new ComponentLocation { Component = dbComponent, LocationId = subcomponent.NewLocation.Location.LocationId.Value, Status = subcomponent.NewLocation.Status, TimeIn = DateTimeOffset.Now}); }
			}
			//removes nonexisting notes
			foreach(var note in dbComponent.Notes.Where(x => subcomponent.Notes == null || subcomponent.Notes.All(n => n.Id != x.Id)).ToList())
			{
				dbComponent.Notes.Remove(note);
			}
			if(subcomponent.Notes != null)
			{
				// Notes are matched by Id alone, so existing notes are never edited and new notes
				// with empty text are skipped.
				foreach(var note in subcomponent.Notes.Where(x => !string.IsNullOrEmpty(x.Note) && dbComponent.Notes.All(y => y.Id != x.Id)).ToList())
				{
					// Keeps the view model's Id, timestamp and user name rather than generating
					// new ones.
					dbComponent.Notes.Add(new ComponentNote {Component = dbComponent, Id = note.Id, Timestamp = note.Timestamp, UserName = note.Username, Note = note.Note});
				}
			}
			dbComponent.LastModified = subcomponent.LastModified;

			// Runs after notes and before recalls. It receives the same entity and view model
			// pair.
			UpdateComponentElements(dbComponent, subcomponent);

			//remove missing recalls
			foreach (var item in dbComponent.ComponentRecalls.Where(x => subcomponent.Recalls == null || subcomponent.Recalls.All(i => i.Id != x.RecallId)).ToList())
			{
				dbComponent.ComponentRecalls.Remove(item);
			}

			//below creates new recalls
			//and updates acknowledged
			if (subcomponent.Recalls != null)
			{
				foreach(var recall in subcomponent.Recalls)
				{
					// Recalls are matched by RecallId. Known ones only have their Acknowledged
					// flag updated.
					var existingRecall = dbComponent.ComponentRecalls.FirstOrDefault(y => y.RecallId == recall.Id);
					if(existingRecall == null)
					{
						dbComponent.ComponentRecalls.Add(new ComponentRecall { Component = dbComponent, RecallId = recall.Id, Acknowledged = recall.Acknowledged });
					}
					else
					{
						existingRecall.Acknowledged = recall.Acknowledged;
					}
				}
			}

			if (subcomponent.ComponentScrapValue != null)
			{
				// Only one scrap row is kept. It is replaced only when the reason code changes, so
				// resaving the same code keeps the original machine, operator and comment.
				if (dbComponent.Scrap.All(s => s.ReasonCode != subcomponent.ComponentScrapValue))
				{
					dbComponent.Scrap.Clear();
					// Records this service's machine number and the logged-in user as the
					// operator.
					dbComponent.Scrap.Add(new ComponentScrap { ReasonCode = subcomponent.ComponentScrapValue.Value, 
						MachineNumber = _machineNumber, Operator = CurrentUser.Username, Comment = subcomponent.ScrapComment 
					});
				}
			}
			else //otherwise there is no scrap data from the UI
			{
				dbComponent.Scrap.Clear();
			}



			dbComponent.DispositionId = subcomponent.Disposition;

			// Mount data is handled only for mounted components that carry mount data.
			if (((subcomponent as MountedComponentViewModel)?.MountData != null))
			{
				var msub = subcomponent as MountedComponentViewModel;
				// A null mount ID never matches, so a mount without an ID always creates a new
				// mount row.
				var mdata = dbAssembly.MountDatas.FirstOrDefault(md => md.Id == msub.MountData.Id && msub.MountData.Id != null);
				if (mdata == null)
				{
					// Position is the component index cast to short.
					mdata = new MountData { Component = dbComponent, Assembly = dbAssembly, Position = (short)subcomponent.ComponentIndex };

					// Runs before the new row is added, so every earlier mount of this component
					// type at this position is marked not current. For example, remounting
					// position 2 leaves only the new row current.
					foreach (var md in dbAssembly.MountDatas.Where(md => md.Component.ComponentTypeName == subcomponent.ComponentType && md.Position == subcomponent.ComponentIndex))
					{
						md.IsCurrent = false;
					}
					mdata.IsCurrent = true;

					dbAssembly.MountDatas.Add(mdata);
				}
				mdata.AARShopCode = msub.MountData.AarShopCode;
				
				// Chart data is replaced only when supplied. A null chart keeps the stored one.
				if(msub.MountData?.ChartData != null) {
					if (mdata.Chart == null)
					{
						mdata.Chart = new MountChartData();
					}
					mdata.Chart.Data = msub.MountData.ChartData;
				}
				
				mdata.MachineNumber = msub.MountData.MachineNumber;
				mdata.MountTimeStamp = msub.MountData.MountTimestamp;
				mdata.MinimumForce = msub.MountData.AarMinForce;
				mdata.MaximumForce = msub.MountData.AarMaxForce;
				mdata.LubricationType = msub.MountData.LubricationType;
				mdata.Operator = msub.MountData.Operator;
				mdata.Shift = msub.MountData.Shift;
				mdata.SequenceNumber = msub.MountData.SequenceNumber;
				mdata.SpikeStartForce = msub.MountData.SpikeStartForce;
				mdata.PeakForce = msub.MountData.PeakForce;
				mdata.Remount = msub.MountData.Remount;
				mdata.Comment = msub.MountData.Comment;
				// Reviewers missing from the view model are removed. A null reviewer list is
				// treated as empty and removes all of them.
				foreach (var item in mdata.ReviewedBy.Where(x => (msub.MountData.Reviewers ?? new string[0]).All(r => r != x.Reviewer)).ToList())
				{
					mdata.ReviewedBy.Remove(item);
				}

				// Adds each reviewer not already present, matched by name.
				foreach (var reviewer in msub.MountData?.Reviewers ?? new string[0])
				{
					var vm = mdata.ReviewedBy.FirstOrDefault(y => y.Reviewer == reviewer);
					if (vm == null)
					{
						mdata.ReviewedBy.Add(new MountDataReviewer {Reviewer = reviewer});
					}
				}
				// Stored as a nullable short.
				mdata.Misfit = (short?) msub.MountData.Misfit;
			}

			Log.Timer.StopAndLog(MethodBase.GetCurrentMethod());
			return dbComponent;

		}
		#region Purge Data

		/// <summary>
		/// Counts assemblies whose mount records all predate the cutoff. The Any check excludes
		/// assemblies with no mount data, which All alone would count.
		/// </summary>
		public int GetPurgeableCount(DateTimeOffset purgeBefore)
		{
			// Uses its own context, which is disposed on return.
			using (var db = Database.getEntities())
			{
				return db.Assemblies.Where(a =>
					a.MountDatas.Any() && a.MountDatas.All(md => md.MountTimeStamp < purgeBefore)).Count();
			}
		}

		/// <summary>
		/// Deletes mount records and audit history older than the cutoff for assemblies last
		/// mounted before it. The purge itself is then written to the audit tables.
		/// </summary>
		public void PurgeMountData(DateTimeOffset purgeBefore)
		{
			using (var db = Database.getEntities())
			{
				// Entity auditing is turned off for the raw SQL and the previous setting is put
				// back afterwards, since the SQL writes its own audit rows; the setting is put back
				// even if the command throws.
				var auditDisabled = Database.AuditingDisabled;
				Database.AuditingDisabled = true;
				try
				{
				// The batch gathers component and assembly IDs for assemblies whose latest mount
				// is before the cutoff, then the IDs of those components' older mount rows, then
				// older audit transactions on those components and assemblies. Child rows are
				// deleted before their parents: details before transactions, and demount and chart
				// rows before mount rows. It then adds one type-3 audit transaction per distinct
				// assembly and component. All of these get an "Audit Records Purged" detail, and
				// the component ones also get "Mount Records Purged". For example, one assembly
				// with two components yields three new transactions.
				db.Database.ExecuteSqlCommand(@"declare @componentIds table(ComponentId uniqueidentifier, AssemblyId uniqueidentifier)

                                                insert into @componentIds   --get componentIds from assemblies where most recent mountTimestamp is before the purge date
						                                                select c.ID, a.ComponentID as AssemblyId from components c
						                                                right join MountData md on c.ID = md.ComponentID
						                                                right join (--get assemblyIds where most recent mountTimestamp is before the purge date
						                                                select distinct componentid 
						                                                from (--get assemblyIDs and their most recent mountTimestamp
							                                                select a.ComponentID, MAX(md.mountTimestamp) as lastMounted
							                                                from Assemblies a
							                                                left join MountData md on md.AssemblyID = a.ComponentID
							                                                group by a.ComponentID) a
						                                                where lastMounted < @purgeBefore) a on a.ComponentID = md.AssemblyID

                                                declare @mountIds table(MountId uniqueIdentifier)

                                                insert into @mountIds --get mountIds
						                                                select md.ID from MountData md
						                                                right join @componentIds c on md.ComponentID = c.ComponentId
						                                                WHERE md.MountTimeStamp < @purgeBefore

                                                declare @auditIds table(AuditId uniqueidentifier)

                                                insert into @auditIds   --get auditTransactionIds
                                                                        select atr.ID from AuditTransactions atr
                                                                        right join (select componentId from @componentIds union (select distinct assemblyid as componentId from @componentIds)) comps on atr.ObjectID = comps.ComponentId
                                                                        WHERE atr.Timestamp < @purgeBefore

                                                delete from AuditTransactionDetails where AuditTransactionID in (select * from @auditIds)
                                                delete from AuditTransactions where ID in (select * from @auditIds)
                                                delete from DemountData where MountId in (select * from @mountIds)
                                                delete from MountChartData where MountDataID in (select * from @mountIds)
                                                delete from MountData where Id in (select * from @mountIds)

                                                declare @newAssemblyAuditIds table(AuditId uniqueidentifier)

                                                insert into AuditTransactions (UserName, ObjectID, ObjectTypeName, TransactionType) OUTPUT inserted.ID INTO @newAssemblyAuditIds
						                                                select distinct @userName, assemblyID, 'Assembly', 3 from @componentIds

                                                declare @newComponentAuditIds table(AuditId uniqueidentifier)

                                                insert into AuditTransactions (UserName, ObjectID, ObjectTypeName, TransactionType) OUTPUT inserted.ID INTO @newComponentAuditIds
						                                                select distinct @userName, componentId, 'Component', 3 from @componentIds

                                                insert into AuditTransactionDetails (AuditTransactionID, FieldName) 
                                                                                    select distinct AuditId, 'Audit Records Purged'
						                                                                from (select AuditId from @newAssemblyAuditIds union select AuditId from @newComponentAuditIds) a

                                                insert into AuditTransactionDetails (AuditTransactionID, FieldName) 
                                                                                    select distinct AuditId, 'Mount Records Purged'
						                                                                from @newComponentAuditIds a", new SqlParameter("@purgeBefore", purgeBefore), new SqlParameter("@userName", CurrentUser.Username));

				}
				finally
				{
					// Restores the earlier auditing setting rather than forcing it back on.
					Database.AuditingDisabled = auditDisabled;
				}
			}
		}
		#endregion
	}
}
