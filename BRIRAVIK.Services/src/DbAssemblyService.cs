/*
 * Sets up a service that serves both assembly and search requests for one shop and machine. The
 * first constructor fills in this machine's configured number. The second resolves the shop code,
 * stores both values, and then calls SetAvailableFields.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Dynamic;
using System.Windows;
using RENBEVIA.Reports;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using ALRATRA;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Static, so every instance shares this value and each new instance overwrites it.
        /// </summary>
        private static string _shopCode;
        private static short _machineNumber;

        private IAssemblyService _assemblyServiceImplementation;
        private Dictionary<string, List<FieldDefinitionGroup>> _availableFields { get; set; }
        private List<AssociationPosition> _associationPositions;

        /// <summary>
        /// The service of this machine (its configured machine number) for a shop.
        /// </summary>
        public DbAssemblyService(string shopCode)
            : this(shopCode, MachineSettings.MachineNumber)
        {
        }

        public DbAssemblyService(string shopCode, short machineNumber)
        {
            // A null, empty or whitespace code such as "  " falls back to
            // MachineSettings.AARShopCode.
            _shopCode = !String.IsNullOrWhiteSpace(shopCode) ? shopCode : MachineSettings.AARShopCode;
            _machineNumber = machineNumber;

            // Runs only after both static values are set.
            SetAvailableFields();
        }

        public string KeySelector { get; set; } = "ComponentID";
    }
}
