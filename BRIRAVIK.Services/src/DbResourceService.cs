/*
 * Serves localized strings from database tables of resource strings and their per-culture values.
 * It keeps a default-culture dictionary and the selected culture's dictionary merged into one
 * parent dictionary, which callers read through GetValue. Every in-memory key is an upper-cased
 * id. A lookup that misses records the caller's default both in memory and as a default-culture
 * row, so texts used in code end up in the database. LoadCulture must run before lookups see any
 * translation: its first successful run pushes the defaults gathered so far, reloads all defaults,
 * then rebuilds the merged dictionaries for the chosen culture and raises LanguageUpdated. Each
 * method opens and disposes its own database context.
 */
namespace BRIRAVIK.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using ALRATRA.Logging;
    using BRIRAVIK.Common.Annotations;
    using BRIRAVIK.Data;
    using BRIRAVIK.Security;

    /// <summary>
    ///     Resource service to update or retrieve multiple language resource strings
    /// </summary>
    public class DbResourceService : IResourceService
    {
        #region Fields

        /// <summary>
        /// Set once the first LoadCulture has synced and reloaded the default dictionary; it stays
        /// false after a failure, so the next call retries.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// LoadCulture gives it only merged dictionaries: _defaultCulture and, for a non-default
        /// culture, one dictionary of that culture's values. SaveResource writes into it directly
        /// for the current culture.
        /// </summary>
        private readonly LanguageResourceDictionary _parentDictionary = new LanguageResourceDictionary();
        /// <summary>
        /// Maps upper-cased ids to default-culture text. Before the first load it collects the
        /// defaults passed to GetValue, which LoadCulture then inserts into the database.
        /// </summary>
        private readonly LanguageResourceDictionary _defaultCulture = new LanguageResourceDictionary();
        /// <summary>
        /// Name of the culture last passed to LoadCulture; it is null until then, so the first call
        /// never takes the same-culture shortcut.
        /// </summary>
        private string _currentCulture;

        #endregion Fields

        #region Properties

        /// <summary>
        ///     Gets the name of the default culture.
        /// </summary>
        /// <value>
        ///     The name of the default culture.
        /// </value>
        public string DefaultCulture
        {
            get { return "en-us"; }
        }

        /// <summary>
        ///     Gets the parent dictionary. called when reference must be set on _parentDictionary.
        /// </summary>
        /// <value>
        ///     The parent dictionary.
        /// </value>
        public LanguageResourceDictionary ParentDictionary
        {
            get { return _parentDictionary; }
        }

        #endregion Properties

        #region Implemented Interface Members

        /// <summary>
        ///     Gets the value for the languageId given in the <see cref="LanguageResource" /> parameter,
        ///     or the default language resource given in the parameter if not found.
        /// </summary>
        /// <param name="res">The language resource id</param>
        /// <returns>The current value for the language resource Id, or the default</returns>
        public string GetValue([NotNull] LanguageResource res)
        {
            if (res == null)
                return null;
            // The id is upper-cased because the dictionaries are filled with upper-cased names, so
            // "welcome" and "WELCOME" reach the same entry.
            if (res.Id != null && _parentDictionary.Contains(res.Id.ToUpper()))
            {
                return _parentDictionary[res.Id.ToUpper()] == null
                           ? null
                           : _parentDictionary[res.Id.ToUpper()].ToString();
            }
            // On a miss the default is cached and written as a default-culture row only the first
            // time, since the Contains check skips it once the key is in _defaultCulture. The
            // caller still gets res.Default as text.
            if (!_defaultCulture.Contains(res.Id.ToUpper()) && res.Default != null)
            {
                _defaultCulture.Add(res.Id.ToUpper(), res.Default);
                SaveResource(DefaultCulture, res.Id.ToUpper(), res.Default.ToString());
            }
            return res.Default == null ? null : res.Default.ToString();
        }

        /// <summary>
        ///     Gets the value for the given Id, or the given defaultValue if not found
        /// </summary>
        /// <param name="id">The resource id</param>
        /// <param name="defaultValue">The default value</param>
        /// <returns>The current value for the given id, or the default</returns>
        public string GetValue(string id, string defaultValue = null)
        {
            // Check to make sure Id is in ParentDictionary
            if (id != null && _parentDictionary.Contains(id.ToUpper()))
            {
                return _parentDictionary[id.ToUpper()] == null ? null : _parentDictionary[id.ToUpper()].ToString();
            }
            // Unlike the LanguageResource overload, a null default is cached here too.
            // SaveResource returns without writing for a null value, so only memory holds it.
            if (id != null && !_defaultCulture.Contains(id.ToUpper()))
            {
                _defaultCulture.Add(id.ToUpper(), defaultValue);
                // SaveResource already swallows errors from SaveChanges; this catch logs anything
                // thrown before that point, such as during the lookup, and the default is still
                // returned.
                try
                {
                    SaveResource(DefaultCulture, id.ToUpper(), defaultValue);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Unable to save default value.");
                    Logger.LogException(ex);
                }
            }
            return defaultValue;
        }

        /// <summary>
        ///     Called when the app first starts, and when we want to change languages
        /// </summary>
        /// <param name="cultureName">The name of the culture to load, like en-us</param>
        public bool LoadCulture(string cultureName)
        {
            bool localeChanged = false;
            try
            {
                // First call only: persists the defaults collected by GetValue before the service
                // was loaded, then replaces _defaultCulture with every default-culture value from
                // the database.
                if (!loaded)
                {
                    try
                    {
                        using (var db = Database.getEntities())
                        {
                            // The filter runs over the in-memory keys and issues one database Any
                            // query per key. The keys are already upper-cased and are compared
                            // with the stored names as they are.
                            List<string> strings =
                                _defaultCulture.Keys.OfType<string>().Where(d =>
                                                                            !db.ResourceStrings.Any(
                                                                                                    r =>
                                                                                                    r.Name == d)).ToList();
                            foreach (string s in strings)
                            {
                                ResourceString r = db.ResourceStrings.Add(new ResourceString { Name = s.ToUpper() });
                                r.ResourceStringValues.Add(new ResourceStringValue
                                {
                                    CultureName = DefaultCulture,
                                    Value = _defaultCulture[s.ToUpper()] as string
                                });
                            }
                            // Saves only when there is something new.
                            if (strings.Any())
                                db.SaveChanges(CurrentUser.Username);

                            // Cleared after the insert so the dictionary is rebuilt from the
                            // database, which now holds the rows just added plus any stored
                            // earlier.
                            _defaultCulture.Clear();

                            IQueryable<ResourceStringValue> defaults =
                                db.ResourceStringValues.Where(rsv => rsv.CultureName == DefaultCulture);
                            foreach (ResourceStringValue rsv in defaults)
                            {
                                _defaultCulture.Add(rsv.ResourceName.ToUpper(), rsv.Value);
                            }
                            localeChanged = true;
                            loaded = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure here is swallowed. The method goes on to load the requested
                        // culture, and the next call retries the sync.
                        loaded = false;
                    }
                }
                // Example: after LoadCulture("fr-fr") succeeds, a second LoadCulture("fr-fr") has
                // loaded true and localeChanged false, so it returns at once without raising
                // LanguageUpdated.
                if (_currentCulture == cultureName)
                {
                    if (!localeChanged)
                        return true;
                }
                _currentCulture = cultureName;
                // Set before the rebuild so the finally block raises the update even if this part
                // throws.
                localeChanged = true;
                using (var db = Database.getEntities())
                {
                    #region Clear fields

                    // Copied to a list first because the merged collection can't be changed while
                    // it is being enumerated.
                    var toBeRemoved =
                        _parentDictionary.MergedDictionaries.OfType<LanguageResourceDictionary>().ToList();
                    foreach (LanguageResourceDictionary r in toBeRemoved)
                    {
                        _parentDictionary.MergedDictionaries.Remove(r);
                    }

                    #endregion Clear fields

                    // The default dictionary goes in ahead of the culture's own dictionary; for
                    // the default culture it is the only merged dictionary.
                    _parentDictionary.MergedDictionaries.Add(_defaultCulture);

                    if (cultureName == DefaultCulture)
                    {
                        return true;
                    }
                    IQueryable<ResourceStringValue> values =
                        db.ResourceStringValues.Where(rsv => rsv.CultureName == cultureName);

                    // A fresh dictionary is built on each call, so the values of the previously
                    // selected culture leave with the old merged entry.
                    var l = new LanguageResourceDictionary();

                    foreach (ResourceStringValue rsv in values)
                    {
                        l.Add(rsv.ResourceName.ToUpper(), rsv.Value);
                    }
                    _parentDictionary.MergedDictionaries.Add(l);
                    return true;
                }
            }
            finally
            {
                // Runs on every exit path, including the early return for the default culture and
                // an exception thrown after localeChanged was set.
                if (localeChanged)
                    OnLanguageUpdated();
            }
        }

        /// <summary>
        /// Tells the LanguageTranslator singleton first, then the LanguageUpdated subscribers.
        /// </summary>
        private void OnLanguageUpdated()
        {
            #region Update usages

            LanguageTranslator.Instance.CultureChanged();

            #endregion Update usages

            if (LanguageUpdated != null)
                LanguageUpdated(this, EventArgs.Empty);
        }


        /// <summary>
        ///     Gets all available cultures.
        /// </summary>
        /// <returns>
        ///     List of cultures
        /// </returns>
        public IEnumerable<Culture> GetAvailableCultures()
        {
            using (var db = Database.getEntities())
            {
                // ToList runs the query before the context is disposed, so callers get a
                // materialized list; the methods below do the same.
                return db.Cultures.Select(c => new Culture { Name = c.Name, Description = c.Description }).ToList();
            }
        }

        /// <summary>
        ///     Gets the resources for the Culture name.
        /// </summary>
        /// <param name="cultureName">Name of the culture.</param>
        /// <returns>
        ///     A Dictionary of resources, or empty dictionary if not found
        /// </returns>
        public Dictionary<string, string> GetResourcesForCulture(string cultureName)
        {
            using (var db = Database.getEntities())
            {
                // Keys are upper-cased to match the GetValue lookups, and ToDictionary throws if
                // two names of the culture become the same key. A culture with no values gives an
                // empty dictionary.
                return db.ResourceStringValues
                         .Where(r => r.CultureName == cultureName)
                         .ToDictionary(r => r.ResourceName.ToUpper(), r => r.Value);
            }
        }

        /// <summary>
        ///     Gets the resource identifiers.
        /// </summary>
        /// <returns>
        ///     List of StringResources
        /// </returns>
        public IEnumerable<string> GetResourceIds()
        {
            using (var db = Database.getEntities())
            {
                return db.ResourceStrings
                         .Select(r => r.Name)
                         .ToList();
            }
        }

        /// <summary>
        ///     Saves the resource.
        /// </summary>
        /// <param name="resourceToAdd">The Resource to add.</param>
        public void SaveResource(List<StringResource> resourceToAdd)
        {
            using (var db = Database.getEntities())
            {
                ResourceString s = null;
                ResourceString newString = null;
                // Entries are matched by Id, and all changes are written by the one SaveChanges
                // after the loop.
                foreach (StringResource resource in resourceToAdd)
                {
                    newString = db.ResourceStrings.FirstOrDefault(r => r.Name == resource.Id);
                    if (newString == null)
                    {
                        // A new id is created once per batch. Example: for [A/en-us, A/fr-fr] with
                        // A absent, the first entry creates A with both values and has its
                        // CultureName set to "Imported". The second entry then finds that marker
                        // and is skipped. The marker changes the caller's objects.
                        if (!resourceToAdd.Any(r => r.Id == resource.Id && r.CultureName == "Imported"))
                        {
                            s = db.ResourceStrings.Add(new ResourceString { Name = resource.Id.ToUpper() });

                            foreach (StringResource rsv in resourceToAdd.Where(i => i.Id == resource.Id))
                            {
                                s.ResourceStringValues.Add(new ResourceStringValue
                                {
                                    CultureName = rsv.CultureName,
                                    Value = rsv.Value
                                });
                            }
                            resource.CultureName = "Imported";
                        }
                        continue;
                    }
                    // Cultures are compared ignoring case. An existing value is overwritten only
                    // when it differs beyond letter case, so a change from "Save" to "SAVE" is not
                    // stored.
                    ResourceStringValue v =
                        newString.ResourceStringValues.FirstOrDefault(
                                                                      val =>
                                                                      string.Equals(val.CultureName, resource.CultureName,
                                                                                    StringComparison.OrdinalIgnoreCase));
                    if (v == null)
                    {
                        newString.ResourceStringValues.Add(new ResourceStringValue
                        {
                            CultureName =
                                resource.
                                CultureName,
                            Value = resource.Value
                        });
                    }
                    else if (!v.Value.ToUpperInvariant().Equals(resource.Value.ToUpperInvariant()))
                    {
                        v.Value = resource.Value;
                    }
                }
                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        ///     Saves the resource.
        /// </summary>
        /// <param name="culture">The culture.</param>
        /// <param name="id">The id.</param>
        /// <param name="value">The value.</param>
        public void SaveResource(string culture, string id, string value)
        {
            // A null value writes nothing and leaves the in-memory dictionaries as they are.
            if (value == null)
                return;
            using (var db = Database.getEntities())
            {
                ResourceString newString = db.ResourceStrings.FirstOrDefault(r => r.Name == id);
                if (newString == null)
                {
                    ResourceString s = db.ResourceStrings.Add(new ResourceString { Name = id.ToUpper() });

                    s.ResourceStringValues.Add(new ResourceStringValue
                    {
                        CultureName = culture,
                        Value = value
                    });
                }
                else
                {
                    // Same matching as the batch overload: the culture is compared ignoring case,
                    // and a value that changes only in letter case is left as stored.
                    ResourceStringValue v =
                        newString.ResourceStringValues.FirstOrDefault(
                                                                      s =>
                                                                      string.Equals(s.CultureName, culture,
                                                                                    StringComparison.OrdinalIgnoreCase));
                    if (v == null)
                    {
                        newString.ResourceStringValues.Add(new ResourceStringValue
                        {
                            CultureName =
                                culture,
                            Value = value
                        });
                    }
                    else if (!v.Value.ToUpperInvariant().Equals(value.ToUpperInvariant()))
                    {
                        v.Value = value;
                    }
                }

                try
                {
                    db.SaveChanges(CurrentUser.Username);
                    // The in-memory dictionaries are updated only after a successful save, so they
                    // never hold a value the database rejected. A default text goes only to the
                    // merged default dictionary, so it never hides the active translation.
                    if (culture == DefaultCulture)
                    {
                        _defaultCulture[id.ToUpper()] = value;
                    }
                    else if (culture == _currentCulture)
                    {
                        _parentDictionary[id.ToUpper()] = value;
                    }
                }
                catch (Exception ex)
                {
                    // A failed save is written to the console and not rethrown, so callers such as
                    // GetValue carry on with their default.
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        ///     Deletes all values for the given resource.
        /// </summary>
        public void DeleteResource(string id)
        {
            using (var db = Database.getEntities())
            {
                // The name must match exactly; an unknown id returns without saving. The in-memory
                // dictionaries are not changed here.
                ResourceString s = db.ResourceStrings.FirstOrDefault(r => r.Name == id);
                if (s == null) return;
                // The values are cleared before the parent row is removed, and both changes go in
                // one SaveChanges.
                s.ResourceStringValues.Clear();
                db.ResourceStrings.Remove(s);
                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        ///     Occurs when [language updated].
        /// </summary>
        public event EventHandler LanguageUpdated;

        #endregion Implemented Interface Members

        #region Public Methods

        /// <summary>
        ///     Adds the cultures.
        /// </summary>
        /// <param name="cultures">The cultures.</param>
        public void AddCultures(IEnumerable<Culture> cultures)
        {
            using (var db = Database.getEntities())
            {
                // Each culture is saved on its own with the parameterless SaveChanges, so one
                // failure doesn't stop the rest.
                foreach (Culture c in cultures)
                {
                    //Add it to the database
                    BRIRAVIK.Data.Culture culture = null;
                    try
                    {
                        culture = new BRIRAVIK.Data.Culture
                        {
                            Name = c.Name,
                            Description = c.Description
                        };
                        db.Cultures.Add(culture);
                        db.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        // Removing the failed entity from the context keeps the next iteration's
                        // save from trying it again.
                        if (culture != null)
                            db.Cultures.Remove(culture);
                    }
                }
            }
        }

        #endregion Public Methods
    }
}
