/*
 * Locates the EDM metadata of a DbContext: entity types in the cached conceptual model, CSDL, SSDL
 * and MSL resource names parsed out of the connection string, and resource text read from a file,
 * the context's assembly or any loaded assembly. Model names are resolved through a fixed order of
 * fallbacks. The GetCombined methods take such names, append an extension to each, and join the
 * texts. The connection-string parsers return null when the expected extension is absent, while
 * text lookup throws when no source has the resource.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Data.Entity.Core.Metadata.Edm;
using System;

internal static class ModelResourceExtensions
{
    #region SchemaEntityType
    /// <summary>
    /// Looks the type up by name in the cached conceptual model; on a miss it refreshes the model
    /// once and looks again. The loop body runs at most once: it either breaks on the second hit or
    /// throws EntityTypeNotFoundMessage with the name.
    /// </summary>
    internal static SchemaEntityType GetEntityType(this System.Data.Entity.DbContext context, string identity)
    {
        SchemaEntityType entityConceptualType;

        bool found = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypesByName.TryGetValue(identity, out entityConceptualType);

        while (!found)
        {
            // refresh model
            DbContextExtensions.RefreshModel(context);

            if (DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypesByName.TryGetValue(identity, out entityConceptualType))
            {
                break;
            }

            throw new Exception(string.Format(ErrorMessages.EntityTypeNotFoundMessage, identity));
        }

        return entityConceptualType;
   }


    #endregion

    /// <summary>
    /// Writes the context's EDMX, takes the first child of the ConceptualModels, StorageModels and
    /// Mappings sections under Runtime as text, and strips namespace-related attributes from each.
    /// </summary>
    internal static DbModel CreateCleanDbModel(this System.Data.Entity.DbContext context)
    {
        DbModel model = new DbModel();

        
        XDocument xDocument = context.WriteEdmxDocument();
        // Builds the "{namespace}" prefix that LINQ to XML needs to match element names in the
        // EDMX default namespace. A root without an xmlns attribute makes Value throw
        // NullReferenceException.
        string ns = String.Format("{0}{1}{2}", "{", xDocument.Root.Attribute("xmlns").Value, "}");
        // Matches whole attribute declarations of the form name="value" for xmlns, xsi, p0 through
        // p9 and customannotation, each with an optional :prefix. Every match is replaced with
        // nothing.
        string regexCleanup = @"xmlns(:\w+)?=""([^""]+)""|xsi(:\w+)?=""([^""]+)""|p[0-9](:\w+)?=""([^""]+)""|customannotation(:\w+)?=""([^""]+)""";

        // CONCEPTUAL
        string csdlText = Regex.Replace(xDocument.Root.Element(ns + "Runtime").Element(ns + "ConceptualModels").Elements().ElementAt(0).ToString(), regexCleanup, "");
        // Drops the leftover "annotation:" prefix wherever it follows a space, so " annotation:X"
        // becomes " X".
        csdlText = csdlText.Replace(" annotation:", " ");

        // STORAGE
        string ssdlText = Regex.Replace(xDocument.Root.Element(ns + "Runtime").Element(ns + "StorageModels").Elements().ElementAt(0).ToString(), regexCleanup, "");
        // Drops the leftover "store:" prefix in the same way.
        ssdlText = ssdlText.Replace(" store:", " ");

        // MAPPING
        string mslText = Regex.Replace(xDocument.Root.Element(ns + "Runtime").Element(ns + "Mappings").Elements().ElementAt(0).ToString(), regexCleanup, "");

        return model;
    }


    public static void UpdateConceptualModel(DbModel model, XDocument xDocument)
    {
        ApplyConceptualModel(null, model, xDocument);
    }

    internal static void ApplyConceptualModel(System.Data.Entity.DbContext context, DbModel model, XDocument xDocument = null) { }

    public static void UpdateStorageModel(DbModel model, XDocument xDocument)
    {
        ApplyStorageModel(null, model, xDocument);
    }

    internal static void ApplyStorageModel(System.Data.Entity.DbContext context, DbModel model, XDocument xDocument = null) { }

    public static void UpdateMappingModel(DbModel model, XDocument xDocument)
    {
        ApplyMappingModel(null, model, xDocument);
    }

    internal static void ApplyMappingModel(System.Data.Entity.DbContext context, DbModel model, XDocument xDocument = null) { }



    internal static DbModel CreateEmptyDbModel(this System.Data.Entity.DbContext context)
    {
        return new DbModel();
    }

    #region Schema

    private static string GetConnectionString(System.Data.Entity.DbContext context)
    {
        return ConnectionHelpers.GetConnection<DbConnection>(context.Database).ConnectionString;
    }

    internal static string GetCsdlResourceName(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture) + 4;
        if (end < 4)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, end - start + 1);
    }

    /// <summary>
    /// Uses the same parsing as GetCsdlResourceName, then looks the name up only in the assembly
    /// that defines the context's type, so a resource embedded elsewhere yields null.
    /// </summary>
    internal static Stream GetCsdlResourceStream(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".csdl", StringComparison.InvariantCulture) + 4;
        if (end < 4)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        string text = connectionString.Substring(start, end - start + 1);
        return context.GetType().Assembly.GetManifestResourceStream(text);
    }

    internal static string GetMslResourceName(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".msl", StringComparison.InvariantCulture) + 3;
        if (end < 3)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, end - start + 1);
    }

    internal static Stream GetMslResourceStream(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".msl", StringComparison.InvariantCulture) + 3;
        if (end < 3)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        string text = connectionString.Substring(start, end - start + 1);
        return context.GetType().Assembly.GetManifestResourceStream(text);
    }

    /// <summary>
    /// Uses the same offsets as the CSDL case, since ".ssdl" is also five characters long.
    /// </summary>
    internal static string GetSsdlResourceName(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture) + 4;
        if (end < 4)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, end - start + 1);
    }

    internal static Stream GetSsdlResourceStream(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".ssdl", StringComparison.InvariantCulture) + 4;
        if (end < 4)
        {
            return null;
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        string text = connectionString.Substring(start, end - start + 1);
        return context.GetType().Assembly.GetManifestResourceStream(text);
    }

    #endregion

    #region Schema


    /// <summary>
    /// Reads each resource with ".csdl" appended and concatenates the texts, putting versionText
    /// and a line break between consecutive texts but not before the first. For [A, B] the result
    /// is textA, versionText, newline, textB; an empty list gives an empty string.
    /// </summary>
    internal static string GetCombinedCsdl(this System.Data.Entity.DbContext context, List<string> resources, string versionText)
    {
        StringBuilder builder = new StringBuilder();
        bool first = true;

        foreach (string resource in resources)
        {
            string result = context.ReadCsdlText(resource + ".csdl");

            if (!first)
            {
                builder.AppendLine(versionText);
            }

            first = false;
            builder.Append(result);
        }

        return builder.ToString();
    }

    internal static string ReadCsdlText(this System.Data.Entity.DbContext context, string resource)
    {
        return ReadResourceText(context, resource);
    }

    /// <summary>
    /// Joins the texts the same way as GetCombinedCsdl, with ".msl" appended to each name.
    /// </summary>
    internal static string GetCombinedMsl(this System.Data.Entity.DbContext context, List<string> resources, string versionText)
    {
        StringBuilder builder = new StringBuilder();
        bool first = true;

        foreach (string resource in resources)
        {
            string result = context.ReadMslText(resource + ".msl");

            if (!first)
            {
                builder.AppendLine(versionText);
            }

            first = false;
            builder.Append(result);
        }

        return builder.ToString();
    }

    internal static string ReadMslText(this System.Data.Entity.DbContext context, string resource)
    {
        return ReadResourceText(context, resource);
    }

    /// <summary>
    /// Joins the texts the same way as GetCombinedCsdl, with ".ssdl" appended to each name.
    /// </summary>
    internal static string GetCombinedSsdl(this System.Data.Entity.DbContext context, List<string> resources, string versionText)
    {
        StringBuilder builder = new StringBuilder();
        bool first = true;

        foreach (string resource in resources)
        {
            string result = context.ReadSsdlText(resource + ".ssdl");

            if (!first)
            {
                builder.AppendLine(versionText);
            }

            first = false;
            builder.Append(result);
        }

        return builder.ToString();
    }

    internal static string ReadSsdlText(this System.Data.Entity.DbContext context, string resource)
    {
        return ReadResourceText(context, resource);
    }

    /// <summary>
    /// Tries sources in order and returns the first hit. It first reads a file when the name
    /// contains a backslash and that file exists. Next it tries a manifest resource of the
    /// context's assembly, then a manifest resource of each assembly loaded in the current
    /// AppDomain. Lookup exceptions are swallowed so that one failing assembly does not stop the
    /// search. If nothing matches, "Stream not found." is thrown.
    /// </summary>
    private static string ReadResourceText(System.Data.Entity.DbContext context, string resource)
    {
        if (resource.Contains("\\") && File.Exists(resource))
        {
            return File.ReadAllText(resource);
        }

        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(resource))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        catch (Exception) { }

        // in case the model is embedded in another loaded assembly
        if (AppDomain.CurrentDomain != null)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resource))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        throw new System.Exception("Stream not found.");
    }
    #endregion

    #region Model Namespace
    internal static string GetModelNameFromConnection(this System.Data.Entity.DbContext context)
    {
        string connectionString = GetConnectionString(context);

        int end = connectionString.IndexOf(".msl", StringComparison.InvariantCulture) - 1;
        if (end <= -1)
        {
            return null;
        }

        int pipeIndex = connectionString.Substring(0, end).LastIndexOf("|.\\", StringComparison.InvariantCulture);
        if (pipeIndex != -1)
        {
            // The length end - pipeIndex - 2 spans from just after the three-character marker
            // through end, inclusive.
            string modelName = connectionString.Substring(pipeIndex + 3, end - pipeIndex - 2).Trim();
            if (!modelName.Contains(" ") && !modelName.Contains("\\") && !modelName.Contains("/"))
            {
                return modelName;
            }
        }

        int start = connectionString.Substring(0, end).LastIndexOf("/", StringComparison.InvariantCulture) + 1;
        return connectionString.Substring(start, end - start + 1);
    }

    /// <summary>
    /// Resolves names in priority order: the static ModelName, a non-empty result of
    /// ModelNameFactory, the mapping metadata, then the connection string. Any exception from the
    /// metadata path falls through to the connection-string parse. ModelNameNotFoundMessage is
    /// raised only when that parse also throws. An empty list from the metadata path is returned as
    /// is.
    /// </summary>
    internal static List<string> GetModelNames(this System.Data.Entity.DbContext context)
    {
        if (!string.IsNullOrEmpty(Z.EntityFramework.Extensions.EntityFrameworkManager.ModelName))
        {
            return new List<string> { Z.EntityFramework.Extensions.EntityFrameworkManager.ModelName };
        }

        if (Z.EntityFramework.Extensions.EntityFrameworkManager.ModelNameFactory != null)
        {
            string modelName = Z.EntityFramework.Extensions.EntityFrameworkManager.ModelNameFactory(context);
            if (!string.IsNullOrEmpty(modelName))
            {
                return new List<string> { modelName };
            }
        }

        try
        {
            return context.GetModelNamesFromMetadata();
        }
        catch
        {
            try
            {
                string modelName = context.GetModelNameFromConnection();
                return new List<string> { modelName };
            }
            catch
            {
                throw new Exception(ErrorMessages.ModelNameNotFoundMessage);
            }
        }
    }

    /// <summary>
    /// Reads mapping-space items from the ObjectContext's MetadataWorkspace and turns each item's
    /// SourceLocation into a model name. SourceLocation is read through reflection, with non-public
    /// members included.
    /// </summary>
    internal static List<string> GetModelNamesFromMetadata(this System.Data.Entity.DbContext context)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        List<string> names = new List<string>();
        List<GlobalItem> items = DbContextDataExtensions.GetObjectContext(context).MetadataWorkspace.GetItems(DataSpace.CSSpace).ToList();

        if (items.Count <= 0)
        {
            return names;
        }

        // When there are several mappings and TmpForceDatabaseFirstSingleModel is set, only items
        // whose Identity equals the context's type name are kept. If none match, all items stay.
        if (items.Count > 1 && Z.EntityFramework.Extensions.EntityFrameworkManager.TmpForceDatabaseFirstSingleModel)
        {
            List<GlobalItem> matchingItems = new List<GlobalItem>();
            string contextName = context.GetType().Name;

            foreach (GlobalItem item in items)
            {
                string identity = (string)item.GetType().GetProperty("Identity", flags).GetValue(item, null);
                if (contextName == identity)
                {
                    matchingItems.Add(item);
                }
            }

            if (matchingItems.Count > 0)
            {
                items = matchingItems;
            }
        }

        foreach (GlobalItem item in items)
        {
            PropertyInfo property = item.GetType().GetProperty("SourceLocation", flags);
            if (property != null)
            {
                string location = (string)property.GetValue(item, null);
                if (location != null)
                {
                    if (location.Contains("\\") && !location.Contains("Version=") && !location.Contains("PublicKeyToken="))
                    {
                        int index = location.LastIndexOf("\\");
                        location = location.Substring(0, index + 1) + location.Substring(index + 1).Replace(".msl", "");
                        names.Add(location);
                    }
                    else
                    {
                        int index = location.LastIndexOf("/");
                        location = location.Substring(index + 1).Replace(".msl", "");
                        names.Add(location);
                    }
                }
            }
        }

        return names;
    }

    /// <summary>
    /// Reports whether "name.csdl" exists as a manifest resource, checking the context's assembly
    /// first and then every loaded assembly. Only the CSDL part is checked, and lookup exceptions
    /// count as not found.
    /// </summary>
    internal static bool ResourceExists(this System.Data.Entity.DbContext context, string resourceName)
    {
        string cs = resourceName + ".csdl";

        try
        {
            using (Stream stream = context.GetType().Assembly.GetManifestResourceStream(cs))
            {
                if (stream != null)
                {
                    return true;
                }
            }
        }
        catch (Exception) { }

        // in case the model is embedded in another loaded assembly
        if (AppDomain.CurrentDomain != null)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(cs))
                    {
                        if (stream != null)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        return false;
    }

    #endregion
}
