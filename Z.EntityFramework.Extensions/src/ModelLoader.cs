/*
 * Turns an Entity Framework model into linked Schema and SchemaMapping objects, then derives the
 * order in which sets are bulk saved. The model arrives as the conceptual (CSDL), storage (SSDL)
 * and mapping (MSL) documents of an EDMX. LoadDbModel uses either the EDMX written from the
 * context or the documents gathered from model resources. Both routes deserialize the three
 * documents, run ProcessSchema on each schema to index and resolve names, then run BindMappings to
 * join the mapping to both schemas. PopulateModelSets then fills model.BulkSaveOrder from the
 * linked graph. The class keeps no state of its own: each step writes links and flags into the
 * objects it receives and later steps read them, so the call order must be kept.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Xml.Linq;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

#endregion

/// <summary>
/// Every member is static and works only through its arguments and the settings on
/// EntityFrameworkManager. Results are left in the schema, mapping and model objects passed in.
/// </summary>
internal class ModelLoader
{
    #region Methods

    /// <summary>
    /// The order is required. The two Process steps read the EntityType, StoreEntitySet and
    /// ConceptualAssociationSetEnd links that the Bind steps set. Foreign key accessors go into the
    /// fragment accessor lists built just before them. InheritScalarAccessors runs after both, so
    /// derived TPH types also receive their bases' foreign key accessors. BindModificationFunctions
    /// reads the FunctionMapping values assigned by BindEntitySetMappings.
    /// </summary>
    internal static void BindMappings(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        BindEntitySetMappings(mapping, csdl, ssdl);
        BindAssociationSetMappings(mapping, csdl, ssdl);
        ProcessEntitySetMappings(mapping, csdl, ssdl);
        ProcessAssociationSetMappings(mapping, csdl, ssdl);
        InheritScalarAccessors(mapping, csdl, ssdl);
        CollectAssociationRelationships(mapping, csdl, ssdl);
        BindModificationFunctions(mapping, csdl, ssdl);
    }

    /// <summary>
    /// Creates two-way links between each EntitySetMapping and its conceptual set, each
    /// EntityTypeMapping and its entity type, and each mapping fragment and its store set, then
    /// marks the set's inheritance strategy. Dictionary indexers are used, so a name in the mapping
    /// that is absent from either schema throws KeyNotFoundException.
    /// </summary>
    internal static void BindEntitySetMappings(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        // Link each EntitySetMapping with its conceptual EntitySet, its entity types and its store EntitySet
        mapping.EntityContainerMapping.EntitySetMappings.ForEach(s =>
        {
            EntityContainerEntitySet conceptualSet = csdl.EntityContainer.EntitySetsByName[s.Name];
            s.ConceptualSet = conceptualSet;
            conceptualSet.EntitySetMapping = s;

            s.EntityTypeMappings.ForEach(t =>
            {
                MappingFragment mappingFragment = t.MappingFragment;
                // A type mapping without a MappingFragment carries only insert, update and delete
                // function mappings. For an IsTypeOf(...) name the closing parenthesis is removed
                // from what SplitLast returns, so the key matches EntityTypesByName.
                if (mappingFragment == null)
                {
                    var functionTypeName = t.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture) ? t.TypeName.SplitLast(".").Replace(")", "") : t.TypeName.SplitLast(".");
                    csdl.EntityTypesByName[functionTypeName].FunctionMapping = t.ModificationFunctionMapping;
                    // Returning here skips store binding for this mapping; its null fragment also
                    // keeps it out of the inheritance counting below.
                    return;
                }

                // An IsTypeOf(...) mapping is reduced to its lookup key the same way as above, by
                // removing the closing parenthesis.
                var isTypeOf = t.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture);
                var aliasType = isTypeOf ? t.TypeName.SplitLast(".").Replace(")", "") : t.TypeName.SplitLast(".");
                var entityType = csdl.EntityTypesByName[aliasType];
                t.EntityType = entityType;
                // When a type has several mappings in the set, EntityTypeMapping keeps the last
                // one bound. GenericEntitySetMapping keeps only the IsTypeOf(...) form, which
                // InheritScalarAccessors reads for TPH roots.
                entityType.EntityTypeMapping = t;
                if (isTypeOf)
                    entityType.GenericEntitySetMapping = t;
                // storeSet.EntitySetMapping is how PartitionEntitySets later maps an ordered store
                // set back to its conceptual set.
                var storeSet = ssdl.EntityContainer.EntitySetsByName[t.MappingFragment.StoreEntitySetName];
                storeSet.EntitySetMapping = s;
                t.MappingFragment.StoreEntitySet = storeSet;

                // Complex types are resolved here because ProcessEntitySetMappings later flattens
                // complex properties and reads ComplexEntityType.
                t.MappingFragment.ComplexProperties.ForEach(c => ResolveComplexProperty(csdl, c));
            });

            // Only mappings that have a fragment count; a set with zero or one such mapping gets
            // no inheritance flag.
            List<EntityTypeMapping> mappedTypes = s.EntityTypeMappings.Where(e => e.MappingFragment != null).ToList();
            if (mappedTypes.Count <= 1)
                return;

            // Example: Animal, Dog and Cat all mapped to store set Animals give one distinct name,
            // so TPH. Animal to Animals plus IsTypeOf(Dog) to Dogs gives two names and an IsTypeOf
            // form, so TPT. Dog to Dogs and Cat to Cats with plain names gives TPC.
            if (mappedTypes.Select(e => e.MappingFragment.StoreEntitySetName).Distinct().Count() == 1)
            {
                // Table Per Hierarchy (TPH) inheritance
                mappedTypes.ForEach(e => e.EntityType.IsTPH = true);
                s.ConceptualSet.IsTPH = true;
            }
            else if (mappedTypes.Exists(e => e.TypeName.StartsWith("IsTypeOf(", StringComparison.InvariantCulture)))
            {
                // Table Per Type (TPT) inheritance
                mappedTypes.ForEach(e => e.EntityType.IsTPT = true);
                s.ConceptualSet.IsTPT = true;
            }
            else
            {
                // Table Per Concrete (TPC) inheritance
                mappedTypes.ForEach(e => e.EntityType.IsTPC = true);
                s.ConceptualSet.IsTPC = true;
                // The set's declared type is flagged even when it has no fragment of its own and
                // so is absent from mappedTypes.
                s.ConceptualSet.EntityType.IsTPC = true;
            }
        });
    }

    /// <summary>
    /// Links each association set mapping to its conceptual association set, each end mapping to
    /// the matching set end, and the mapping to the store set that holds its columns.
    /// </summary>
    internal static void BindAssociationSetMappings(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        mapping.EntityContainerMapping.AssociationSetMappings.ForEach(m =>
        {
            // The mapping's TypeName is tried twice. First its last segment is matched against
            // association set names. Then the whole name is matched against the associations the
            // sets refer to (AssociationTypesByName). A mapping that matches neither is left
            // unbound.
            var associationSet = csdl.EntityContainer.AssociationSetsByName.GetValueOrDefault(m.TypeName.SplitLast("."));
            if (associationSet == null)
                associationSet = csdl.EntityContainer.AssociationTypesByName.GetValueOrDefault(m.TypeName);
            if (associationSet == null)
                return;

            m.ConceptualAssociationSet = associationSet;
            associationSet.AssociationSetMapping = m;
            m.EndProperties.ForEach(e =>
            {
                // Single throws unless exactly one end of the set has the role named by the end
                // mapping.
                var setEnd = associationSet.Ends.Single(a => a.Role == e.Name);
                e.ConceptualAssociationSetEnd = setEnd;
                setEnd.AssociationEndMapping = e;
            });
            // The store set is found with an indexer, so an unknown StoreEntitySetName throws.
            m.StoreEntitySet = ssdl.EntityContainer.EntitySetsByName[m.StoreEntitySetName];
        });
    }

    /// <summary>
    /// Builds each fragment's ScalarAccessors, a flat list of property path to column pairs, from
    /// three sources in order: scalar properties, flattened complex properties, then conditions. It
    /// then records on the set which entity types have fragments.
    /// </summary>
    internal static void ProcessEntitySetMappings(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        mapping.EntityContainerMapping.EntitySetMappings.ForEach(s =>
        {
            s.EntityTypeMappings.Where(t => t.MappingFragment != null).ToList().ForEach(t =>
            {
                MappingFragment mappingFragment = t.MappingFragment;
                mappingFragment.ScalarProperties.ForEach(p =>
                {
                    // The CLR type is looked up only when the mapping is bound to a type. Enum
                    // properties yield the enum's underlying type, and properties declared on a
                    // base type are found by walking BaseType.
                    Type colType = null;
                    if (t.EntityType != null)
                        colType = GetPropertyClrType(t.EntityType, p.Name);
                    // FindProperty also walks the base types and throws if no type in the chain
                    // declares the name. Its computed and concurrency flags were set in
                    // ResolveEntityTypes.
                    Property property = FindProperty(t.EntityType, p.Name);
                    mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
                    {
                        IsStorageMapped = true,
                        Type = colType,
                        AccessorPath = p.Name,
                        ColumnName = p.ColumnName,
                        IsComputed = property.IsComputed,
                        IsConcurrency = property.IsConcurrency,
                        // The fragment's own table tells: a TPT type's key column takes the base row's identity.
                        IsIdentity = mappingFragment.StoreEntitySet.EntityType.PropertiesByName.GetValueOrDefault(p.ColumnName)?.StoreGeneratedPattern == "Identity"
                    });
                });
                // Flattening starts from an empty path, so complex property Address holding City
                // becomes the accessor path Address.City.
                mappingFragment.ComplexProperties.ForEach(c => FlattenComplexProperties(mappingFragment, c, ""));
                // Each mapping condition, such as a TPH discriminator, becomes a constant
                // accessor. Its path is the column name, its value is the condition value and its
                // type is always string.
                mappingFragment.Conditions.ForEach(c => mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping { IsStorageMapped = true, Type = typeof(string), AccessorPath = c.ColumnName, ConstantValue = c.Value, ColumnName = c.ColumnName }));
            });

            // Fragments gains each fragment-bearing entity type once, in mapping order. The
            // Contains checks stop a type that appears in several mappings of the set from being
            // added twice.
            List<EntityTypeMapping> mappedTypes = s.EntityTypeMappings.Where(t => t.MappingFragment != null).ToList();
            if (mappedTypes.Count == 1)
            {
                if (!s.Fragments.Contains(mappedTypes[0].EntityType))
                    s.Fragments.Add(mappedTypes[0].EntityType);
                return;
            }

            foreach (EntityTypeMapping mappedType in mappedTypes)
            {
                if (!s.Fragments.Contains(mappedType.EntityType))
                    s.Fragments.Add(mappedType.EntityType);
            }
        });
    }

    /// <summary>
    /// Adds key accessors for both ends of every association set mapping and places one foreign key
    /// accessor per mapped column on an entity type fragment. Each mapping is expected to have
    /// exactly two end mappings. The first attempt treats end 0 as the source and puts accessors on
    /// end 1's type. If anything in that attempt throws, end 1's columns are placed on end 0's type
    /// instead.
    /// </summary>
    internal static void ProcessAssociationSetMappings(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        mapping.EntityContainerMapping.AssociationSetMappings.ForEach(m =>
        {
            // End key accessors are added outside the try, so a failure while placing foreign keys
            // does not lose them.
            m.EndProperties[0].ScalarProperties.ForEach(p => AddEndKeyAccessor(m.EndProperties[0], p));

            bool sourceBound = true;
            // Any exception counts as a failed orientation, including a missing key property in
            // AddForeignKeyAccessor and a role with no match in Single. Accessors added before the
            // exception stay in place.
            try
            {
                m.EndProperties[0].ScalarProperties.ForEach(p =>
                {
                    var association = m.ConceptualAssociationSet.Association;
                    var sourceEnd = association.Ends.Single(e => e.Role == m.EndProperties[0].Name);
                    var targetEnd = association.Ends.Single(e => e.Role == m.EndProperties[1].Name);
                    AddForeignKeyAccessor(m, p, association, sourceEnd, targetEnd, false);
                });
            }
            catch
            {
                sourceBound = false;
            }

            m.EndProperties[1].ScalarProperties.ForEach(p => AddEndKeyAccessor(m.EndProperties[1], p));

            // The retry swaps the roles: sourceEnd is end 1 and targetEnd is end 0.
            // replaceExisting is true, so RemoveAccessorWithColumn first clears an existing
            // accessor for the same column.
            if (!sourceBound)
            {
                m.EndProperties[1].ScalarProperties.ForEach(p =>
                {
                    var association = m.ConceptualAssociationSet.Association;
                    var targetEnd = association.Ends.Single(e => e.Role == m.EndProperties[0].Name);
                    var sourceEnd = association.Ends.Single(e => e.Role == m.EndProperties[1].Name);
                    AddForeignKeyAccessor(m, p, association, sourceEnd, targetEnd, true);
                });
            }
        });
    }

    /// <summary>
    /// Builds the accessor that reads one key column of an association end from the end's entity
    /// set, with path EntitySetName.PropertyName, for example Orders.Id. Its type is that of the
    /// key property with the mapped name, or of the first key property when no key has that name.
    /// First throws when the set's type declares no key property. Only properties declared directly
    /// on the set's type are searched.
    /// </summary>
    private static void AddEndKeyAccessor(EndPropertyMapping endProperty, ScalarPropertyMapping scalarProperty)
    {
        var properties = endProperty.ConceptualAssociationSetEnd.EntitySet.EntityType.Properties;
        endProperty.ScalarAccessors.Add(new ScalarAccessorMapping
        {
            IsStorageMapped = true,
            Type = properties.Any(p => p.IsPrimaryKey && p.Name == scalarProperty.Name) ? properties.First(p => p.IsPrimaryKey && p.Name == scalarProperty.Name).Type : properties.First(p => p.IsPrimaryKey).Type,
            AccessorPath = endProperty.ConceptualAssociationSetEnd.EntitySet.Name + "." + scalarProperty.Name,
            ColumnName = scalarProperty.ColumnName
        });
    }

    /// <summary>
    /// Adds one association column's accessor to an entity type fragment. The fragment, path and
    /// CLR type depend on the end multiplicities and on whether targetEnd's type has a navigation
    /// property back to sourceEnd. Many-to-many pairs get nothing here; PopulateAssociationSets
    /// treats them as junction tables.
    /// </summary>
    private static void AddForeignKeyAccessor(AssociationSetMapping mapping, ScalarPropertyMapping scalarProperty, Relationship association, RelationshipEnd sourceEnd, RelationshipEnd targetEnd, bool replaceExisting)
    {
        if (sourceEnd.Multiplicity == "*" && targetEnd.Multiplicity == "*")
            return;

        // The navigation property must name this association, meaning its Relationship ends with a
        // dot plus the association name, and must point to the source role. SingleOrDefault throws
        // if two properties qualify.
        var navigationProperty = targetEnd.EntityType.NavigationProperties.SingleOrDefault(n => n.Relationship.EndsWith("." + association.Name, StringComparison.InvariantCulture) && n.ToRole == sourceEnd.Role);
        // The key type comes from a hierarchy root. The accessor lands on the target type's own
        // fragment, or on its root's fragment when the target type has no mapping. Example: Dog
        // derives from Animal and has no EntityTypeMapping, so keyOwner and mappedType are both
        // Animal.
        var keyOwner = GetRootType(targetEnd.EntityType);
        var mappedType = targetEnd.EntityType != null && targetEnd.EntityType.EntityTypeMapping != null ? targetEnd.EntityType : keyOwner;

        // Multiplicities are the EDMX strings 1, 0..1 and *; each flag stands for one ordered
        // source-target pair.
        bool optionalToMany = sourceEnd.Multiplicity == "0..1" && targetEnd.Multiplicity == "*";
        bool manyToOptional = sourceEnd.Multiplicity == "*" && targetEnd.Multiplicity == "0..1";
        bool requiredToMany = sourceEnd.Multiplicity == "1" && targetEnd.Multiplicity == "*";
        bool manyToRequired = sourceEnd.Multiplicity == "*" && targetEnd.Multiplicity == "1";
        bool requiredToOptional = sourceEnd.Multiplicity == "1" && targetEnd.Multiplicity == "0..1";

        // Without a navigation property, only the four pairs between * and 1 or 0..1 are placed.
        // The accessor path is the bare property name, and the accessor is tied to the association
        // set and end 0 through IsMappedDirectedToAssociationTable.
        if (navigationProperty == null)
        {
            // Independent association without navigation property
            if (!optionalToMany && !manyToOptional && !requiredToMany && !manyToRequired)
                return;

            // When the source is the single end and the target the many end, the key type comes
            // from the source's root. Example: source Customer 0..1, target Order *: the accessor
            // goes on Order's fragment, typed as Customer's key property of that name.
            if (optionalToMany || requiredToMany)
                keyOwner = GetRootType(sourceEnd.EntityType);

            RemoveAccessorWithColumn(mappedType, scalarProperty, replaceExisting);
            mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                UseIsNullColumn = true,
                IsStorageMapped = true,
                Type = keyOwner.Properties.First(p => p.IsPrimaryKey && p.Name == scalarProperty.Name).Type,
                AccessorPath = scalarProperty.Name,
                IsMappedDirectedToAssociationTable = true,
                UnderlyingAssociationSetName = mapping.Name,
                UnderlyingAssociationEndName = mapping.EndProperties[0].Name,
                ColumnName = scalarProperty.ColumnName,
                IsExternalKey = true
            });
            return;
        }

        // With a navigation property, these pairs produce an external key accessor whose path runs
        // through it, for example Customer.Id for navigation property Customer and key Id.
        if (optionalToMany || manyToOptional || requiredToOptional || manyToRequired)
        {
            if (optionalToMany || requiredToMany)
                keyOwner = GetRootType(sourceEnd.EntityType);

            RemoveAccessorWithColumn(mappedType, scalarProperty, replaceExisting);
            mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
            {
                UseIsNullColumn = true,
                IsStorageMapped = true,
                Type = keyOwner.Properties.First(p => p.IsPrimaryKey && p.Name == scalarProperty.Name).Type,
                AccessorPath = navigationProperty.Name + "." + scalarProperty.Name,
                ColumnName = scalarProperty.ColumnName,
                IsExternalKey = true
            });
            return;
        }

        // The remaining pairs, such as 1 to *, 1 to 1, 0..1 to 0..1 and 0..1 to 1, look for the
        // key on the target's root first and fall back to the source's root. First throws when
        // neither root has a key property of that name. These accessors are not flagged
        // IsExternalKey.
        Property keyProperty = keyOwner.Properties.FirstOrDefault(p => p.IsPrimaryKey && p.Name == scalarProperty.Name);
        if (keyProperty == null)
        {
            keyOwner = GetRootType(sourceEnd.EntityType);
            keyProperty = keyOwner.Properties.First(p => p.IsPrimaryKey && p.Name == scalarProperty.Name);
        }

        RemoveAccessorWithColumn(mappedType, scalarProperty, replaceExisting);
        mappedType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping
        {
            UseIsNullColumn = true,
            IsStorageMapped = true,
            Type = keyProperty.Type,
            AccessorPath = navigationProperty.Name + "." + scalarProperty.Name,
            ColumnName = scalarProperty.ColumnName
        });
    }

    /// <summary>
    /// Acts only on the swapped retry. It removes the first accessor in the receiving fragment
    /// bound to the same column, so the new foreign key accessor takes its place instead of sitting
    /// beside it. At most one accessor is removed per call.
    /// </summary>
    private static void RemoveAccessorWithColumn(SchemaEntityType entityType, ScalarPropertyMapping scalarProperty, bool replaceExisting)
    {
        if (!replaceExisting)
            return;

        var accessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors;
        if (accessors.Any(a => a.ColumnName == scalarProperty.ColumnName))
            accessors.Remove(accessors.First(a => a.ColumnName == scalarProperty.ColumnName));
    }

    /// <summary>
    /// Follows BaseType links upward and returns the topmost type; a type without a base is its own
    /// root.
    /// </summary>
    private static SchemaEntityType GetRootType(SchemaEntityType entityType)
    {
        var rootType = entityType;
        while (rootType.BaseType != null)
            rootType = rootType.BaseType;
        return rootType;
    }

    /// <summary>
    /// Gives TPH types the accessors their hierarchy already declares, in two passes. First, each
    /// TPH root gets copies of the accessors in its IsTypeOf mapping that its own EntityTypeMapping
    /// lacks by path. The copies keep only type, path, column and the computed and concurrency
    /// flags. Then every TPH type takes its ancestors' accessors by column name.
    /// </summary>
    internal static void InheritScalarAccessors(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        csdl.EntityTypes.Where(e => e.IsTPH && e.BaseType == null).ToList().ForEach(e =>
        {
            e.GenericEntitySetMapping.MappingFragment.ScalarAccessors
                .Where(a => !e.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(x => x.AccessorPath == a.AccessorPath))
                .ToList()
                .ForEach(a => e.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping { IsStorageMapped = true, Type = a.Type, AccessorPath = a.AccessorPath, ColumnName = a.ColumnName, IsComputed = a.IsComputed, IsConcurrency = a.IsConcurrency }));
        });

        // Ancestors are walked nearest first, and an accessor is added only when none for its
        // column is present, so the nearest declaration of a column wins. Example: Animal has Id,
        // Name and Discriminator, and Dog has Id and Breed; Dog ends with Id, Breed, Name and
        // Discriminator. The accessor objects themselves are added, so base and derived lists
        // share them.
        foreach (SchemaEntityType entityType in csdl.EntityTypes.Where(e => e.IsTPH))
        {
            for (SchemaEntityType baseType = entityType.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                // An ancestor without its own mapping is skipped, but the walk continues past it
                // to its bases.
                if (baseType.EntityTypeMapping == null)
                    continue;

                foreach (ScalarAccessorMapping accessor in baseType.EntityTypeMapping.MappingFragment.ScalarAccessors)
                {
                    if (!entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Exists(a => a.ColumnName == accessor.ColumnName))
                        entityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Add(accessor);
                }
            }
        }
    }

    /// <summary>
    /// Stores on each conceptual entity set the relationships, reached through its association set
    /// ends, that connect a hierarchy to itself. That means both ends name the same type, such as
    /// an Employee linked to its manager Employee, or the types share a root, such as Manager
    /// deriving from Employee. Relationships no navigation property referenced have no
    /// ParentRelationship and are skipped.
    /// </summary>
    internal static void CollectAssociationRelationships(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        foreach (EntityContainerEntitySet entitySet in csdl.EntityContainer.EntitySets)
        {
            List<Relationship> relationships = new List<Relationship>();
            foreach (EntityContainerAssociationSetEnd setEnd in entitySet.AssociationSetEnds)
            {
                Relationship relationship = setEnd.AssociationEnd.ParentRelationship;
                if (relationship == null)
                    continue;

                // Type is the end's type name string, so this test compares names.
                if (relationship.Ends[0].Type == relationship.Ends[1].Type)
                {
                    relationships.Add(relationship);
                    continue;
                }

                SchemaEntityType firstRoot = GetRootType(relationship.Ends[0].EntityType);
                SchemaEntityType secondRoot = GetRootType(relationship.Ends[1].EntityType);
                if (firstRoot == secondRoot)
                    relationships.Add(relationship);
            }

            // A self-referencing association appears through both of its ends on the same set, so
            // Distinct removes the repeat. A set with no such relationship keeps whatever
            // SelfReferencingRelationships already held.
            if (relationships.Count > 0)
                entitySet.SelfReferencingRelationships = relationships.Distinct().ToList();
        }
    }

    /// <summary>
    /// Resolves a complex property mapping and its nested mappings against the conceptual complex
    /// types. The key is the last segment of TypeName, or the property Name when TypeName is empty;
    /// an unknown key throws.
    /// </summary>
    internal static void ResolveComplexProperty(Schema csdl, ComplexPropertyMapping propertyMapping)
    {
        var aliasType = string.IsNullOrEmpty(propertyMapping.TypeName) ? propertyMapping.Name : propertyMapping.TypeName.SplitLast(".");
        propertyMapping.ComplexEntityType = csdl.ComplexTypesByName[aliasType];
        propertyMapping.ComplexProperties.ForEach(p => ResolveComplexProperty(csdl, p));
    }

    /// <summary>
    /// Adds one accessor per scalar leaf of a complex property, building a dotted path by
    /// recursion. Address holding City and a nested Geo holding Lat yields Address.City and
    /// Address.Geo.Lat. Enum leaves take the enum's underlying type.
    /// </summary>
    internal static void FlattenComplexProperties(MappingFragment mappingFragment, ComplexPropertyMapping propertyMapping, string path)
    {
        string currentPath = path + propertyMapping.Name + ".";
        propertyMapping.ScalarProperties.ForEach(cp =>
        {
            // The leaf must be declared on the resolved complex type; otherwise the indexer
            // throws.
            var fType = propertyMapping.ComplexEntityType.PropertiesByName[cp.Name];
            Type colType;
            if (fType.IsEnum)
                colType = fType.EnumType.Type;
            else
                colType = fType.Type;

            mappingFragment.ScalarAccessors.Add(new ScalarAccessorMapping { IsStorageMapped = true, Type = colType, AccessorPath = currentPath + cp.Name, ColumnName = cp.ColumnName });
        });
        propertyMapping.ComplexProperties.ForEach(cp => FlattenComplexProperties(mappingFragment, cp, currentPath));
    }

    /// <summary>
    /// Resolves the store functions named by each entity type's insert, update and delete function
    /// mappings. The last dot-separated segment is matched against store function names, so
    /// Store.InsertOrder is looked up as InsertOrder. Find yields null when nothing matches, which
    /// leaves that slot null.
    /// </summary>
    internal static void BindModificationFunctions(SchemaMapping mapping, Schema csdl, Schema ssdl)
    {
        foreach (SchemaEntityType entityType in csdl.EntityTypes)
        {
            ModificationFunctionMapping functionMapping = entityType.FunctionMapping;

            if (functionMapping != null)
            {
                if (entityType.FunctionMapping.InsertFunction != null)
                {
                    string[] functionParts = entityType.FunctionMapping.InsertFunction.FunctionName.Split('.');
                    string functionName = functionParts.Last();
                    Function function = ssdl.Functions.Find(f => f.Name == functionName);
                    entityType.FunctionMapping.Insert = function;
                }

                if (entityType.FunctionMapping.UpdateFunction != null)
                {
                    string[] functionParts = entityType.FunctionMapping.UpdateFunction.FunctionName.Split('.');
                    string functionName = functionParts.Last();
                    Function function = ssdl.Functions.Find(f => f.Name == functionName);
                    entityType.FunctionMapping.Update = function;
                }

                if (entityType.FunctionMapping.DeleteFunction != null)
                {
                    string[] functionParts = entityType.FunctionMapping.DeleteFunction.FunctionName.Split('.');
                    string functionName = functionParts.Last();
                    Function function = ssdl.Functions.Find(f => f.Name == functionName);
                    entityType.FunctionMapping.Delete = function;
                }
            }
        }
    }

    /// <summary>
    /// Returns the CLR type of a property declared on the type or any base, using the underlying
    /// type for enum properties. Throws when no type in the chain declares the property.
    /// </summary>
    internal static Type GetPropertyClrType(SchemaEntityType schemaEntity, string propertyName)
    {
        var p = schemaEntity.PropertiesByName.GetValueOrDefault(propertyName);
        if (p != null)
        {
            if (p.IsEnum)
                return p.EnumType.Type;
            else
                return p.Type;
        }
        else
        {
            if (schemaEntity.BaseType != null)
            {
                return GetPropertyClrType(schemaEntity.BaseType, propertyName);
            }
        }

        throw new Exception("Could not found the property.");
    }

    /// <summary>
    /// Walks the base types like GetPropertyClrType but returns the property metadata itself.
    /// </summary>
    internal static Property FindProperty(SchemaEntityType schemaEntity, string propertyName)
    {
        var p = schemaEntity.PropertiesByName.GetValueOrDefault(propertyName);
        if (p != null)
        {
            return p;
        }
        else
        {
            if (schemaEntity.BaseType != null)
            {
                return FindProperty(schemaEntity.BaseType, propertyName);
            }
        }

        throw new Exception("Could not found the property.");
    }

    /// <summary>
    /// A new SetCollections replaces any earlier order. Entity sets are partitioned first, then
    /// association sets are appended.
    /// </summary>
    internal static void PopulateModelSets(DbModel model, SchemaMapping mapping, Schema conceptualSchema, Schema storageSchema)
    {
        model.BulkSaveOrder = new SetCollections();
        PartitionEntitySets(model, mapping, conceptualSchema, storageSchema);
        PopulateAssociationSets(model, mapping, conceptualSchema, storageSchema);
    }

    /// <summary>
    /// Orders the store entity sets so that principal tables come before their dependent tables.
    /// </summary>
    public static void PartitionEntitySets(DbModel model, SchemaMapping mapping, Schema conceptualSchema, Schema storageSchema)
    {
        // linkedSets holds store sets in release order, relationLinkedSets holds those released
        // only under the relaxed rule or forced, and pendingSets holds those still waiting.
        // dependentSets serves as the set of store sets that must wait. It starts with every
        // dependent of any store association, self-references included.
        List<EntityContainerEntitySet> linkedSets = new List<EntityContainerEntitySet>();
        List<EntityContainerEntitySet> relationLinkedSets = new List<EntityContainerEntitySet>();
        List<EntityContainerEntitySet> pendingSets = storageSchema.EntityContainer.EntitySets.Select(s => s).ToList();
        Dictionary<EntityContainerEntitySet, EntityContainerEntitySet> dependentSets = storageSchema.Associations.Select(a => a.ReferentialConstraint.Dependent.EntityType.EntitySet).Distinct().ToDictionary(s => s);

        bool found = true;
        bool fromRelations = false;
        bool forced = false;
        // Each round releases every pending set that is not a dependent. Example: Orders depends
        // on Customers and OrderLines on Orders. Round 1 releases Customers, and associations
        // touching a released set are then ignored. So round 2 releases Orders and round 3
        // releases OrderLines; the next round finds nothing and the loop ends.
        while (found)
        {
            found = false;
            List<EntityContainerEntitySet> added = pendingSets.Where(s => !dependentSets.ContainsKey(s)).ToList();
            // When nothing is free, the rule is relaxed: self-referencing associations, and those
            // whose end 0 is 0..1 and end 1 is *, stop counting. Example: a store set Employees
            // whose only association refers to itself is blocked by the initial list. It is
            // released here and also enters relationLinkedSets.
            if (added.Count == 0)
            {
                fromRelations = true;
                dependentSets = storageSchema.Associations
                    .Where(a => a.Ends[0].Type != a.Ends[1].Type)
                    .Where(a => !linkedSets.Contains(a.ReferentialConstraint.Principal.EntityType.EntitySet) && !linkedSets.Contains(a.ReferentialConstraint.Dependent.EntityType.EntitySet))
                    .Where(a => !(a.Ends[0].Multiplicity == "0..1" && a.Ends[1].Multiplicity == "*"))
                    .ToList()
                    .Select(a => a.ReferentialConstraint.Dependent.EntityType.EntitySet)
                    .Distinct()
                    .ToDictionary(s => s);
                added = pendingSets.Where(s => !dependentSets.ContainsKey(s)).ToList();
            }

            // As a last resort, at most once per call, the pending set with the most association
            // set ends is released. fromRelations is still true at that point, so this set is also
            // recorded in relationLinkedSets. If a later round is stuck again, the loop ends.
            if (added.Count == 0 && pendingSets.Count > 0 && !forced)
            {
                EntityContainerEntitySet mostLinked = pendingSets.OrderByDescending(s => s.AssociationSetEnds.Count).First();
                added = new List<EntityContainerEntitySet> { mostLinked };
                forced = true;
            }

            if (added.Count > 0)
            {
                found = true;
                // Only sets released under the relaxed rules are remembered separately; they
                // become the update list below.
                if (fromRelations)
                    relationLinkedSets.AddRange(added);
                linkedSets.AddRange(added);
                added.ForEach(s => pendingSets.Remove(s));
                fromRelations = false;
                // After a release, the strict rule is rebuilt without self-references and without
                // any association whose principal or dependent has already been released.
                dependentSets = storageSchema.Associations
                    .Where(a => a.Ends[0].Type != a.Ends[1].Type)
                    .Where(a => !linkedSets.Contains(a.ReferentialConstraint.Principal.EntityType.EntitySet) && !linkedSets.Contains(a.ReferentialConstraint.Dependent.EntityType.EntitySet))
                    .Select(a => a.ReferentialConstraint.Dependent.EntityType.EntitySet)
                    .Distinct()
                    .ToDictionary(s => s);
            }
        }

        // The message gives only the number of store sets that were never released.
        if (pendingSets.Count > 0)
            throw new Exception(string.Format("Some EntitySet has not beed mapped: {0}", pendingSets.Count));

        // Store sets are mapped back to conceptual sets through the EntitySetMapping bound in
        // BindEntitySetMappings. Store sets used only by association set mappings have none and
        // are dropped. Distinct keeps the first position of a conceptual set whose types span
        // several store sets.
        model.BulkSaveOrder.InsertEntitySets = linkedSets.Where(s => s.EntitySetMapping != null).Select(s => s.EntitySetMapping.ConceptualSet).Distinct().ToList();
        model.BulkSaveOrder.UpdateEntitySets = relationLinkedSets.Where(s => s.EntitySetMapping != null).Select(s => s.EntitySetMapping.ConceptualSet).Distinct().ToList();
        model.BulkSaveOrder.UpdateOnlyEntitySets = linkedSets.Where(s => s.EntitySetMapping != null).Select(s => s.EntitySetMapping.ConceptualSet).Distinct().ToList();
        // Each list is built separately, so reversing the delete list leaves the insert and update
        // orders unchanged.
        model.BulkSaveOrder.DeleteEntitySets = linkedSets.Where(s => s.EntitySetMapping != null).Select(s => s.EntitySetMapping.ConceptualSet).Distinct().ToList();

        // Deletes run in reverse, so dependents come before the principals they reference.
        model.BulkSaveOrder.DeleteEntitySets.Reverse();
    }

    /// <summary>
    /// Classifies each conceptual association by the multiplicity pair of Ends[0] and Ends[1], in
    /// either order, flags its association set and appends it to the BulkSaveOrder lists. Within a
    /// category, all key-restore entries come before its sync entries, and categories follow the
    /// order below. An association set can therefore appear in both RestoreKeyAssociationSets and
    /// SyncAssociationSets.
    /// </summary>
    public static void PopulateAssociationSets(DbModel model, SchemaMapping mapping, Schema conceptualSchema, Schema storageSchema)
    {
        // Many-to-many association sets are flagged as needing inserts and as junction tables, and
        // go to both the insert and delete association lists.
        var manyToMany = conceptualSchema.Associations.Where(a => a.Ends[0].Multiplicity == "*" && a.Ends[1].Multiplicity == "*").ToList();
        foreach (Relationship a in manyToMany)
        {
            a.AssociationSet.IsInsertRequired = true;
            model.BulkSaveOrder.InsertAssociationSets.Add(a.AssociationSet);
        }
        foreach (Relationship a in manyToMany)
        {
            a.AssociationSet.IsJunctionTable = true;
            model.BulkSaveOrder.DeleteAssociationSets.Add(a.AssociationSet);
        }

        var optionalToMany = conceptualSchema.Associations.Where(a => (a.Ends[0].Multiplicity == "0..1" && a.Ends[1].Multiplicity == "*")
            || (a.Ends[0].Multiplicity == "*" && a.Ends[1].Multiplicity == "0..1")).ToList();
        foreach (Relationship a in optionalToMany)
        {
            a.AssociationSet.IsKeyRestoreRequired = true;
            model.BulkSaveOrder.RestoreKeyAssociationSets.Add(a.AssociationSet);
        }
        foreach (Relationship a in optionalToMany)
        {
            a.AssociationSet.IsForeignKeyUpdate = true;
            model.BulkSaveOrder.SyncAssociationSets.Add(a.AssociationSet);
        }

        var requiredToOptional = conceptualSchema.Associations.Where(a => (a.Ends[0].Multiplicity == "0..1" && a.Ends[1].Multiplicity == "1")
            || (a.Ends[0].Multiplicity == "1" && a.Ends[1].Multiplicity == "0..1")).ToList();
        foreach (Relationship a in requiredToOptional)
        {
            a.AssociationSet.IsKeyRestoreRequired = true;
            model.BulkSaveOrder.RestoreKeyAssociationSets.Add(a.AssociationSet);
        }
        foreach (Relationship a in requiredToOptional)
        {
            a.AssociationSet.IsForeignKeyUpdate = true;
            model.BulkSaveOrder.SyncAssociationSets.Add(a.AssociationSet);
        }

        // One-to-one associations flag no association set. When a referential constraint names a
        // dependent, the dependent end's entity set is recorded for removal; without a constraint
        // the association is skipped.
        foreach (Relationship a in conceptualSchema.Associations.Where(a => a.Ends[0].Multiplicity == "1" && a.Ends[1].Multiplicity == "1").ToList())
        {
            if (a.ReferentialConstraint != null)
            {
                var dependentEnd = a.Ends[0].Role == a.ReferentialConstraint.Dependent.Role ? a.Ends[0] : a.Ends[1];
                model.BulkSaveOrder.RemovalEntitySets.Add(dependentEnd.EntityType.EntitySet);
            }
        }

        var oneToMany = conceptualSchema.Associations.Where(a => (a.Ends[0].Multiplicity == "1" && a.Ends[1].Multiplicity == "*")
            || (a.Ends[0].Multiplicity == "*" && a.Ends[1].Multiplicity == "1")).ToList();
        foreach (Relationship a in oneToMany)
        {
            a.AssociationSet.IsKeyRestoreRequired = true;
            model.BulkSaveOrder.RestoreKeyAssociationSets.Add(a.AssociationSet);
        }
        foreach (Relationship a in oneToMany)
        {
            a.AssociationSet.IsParentUpdateRequired = true;
            model.BulkSaveOrder.SyncAssociationSets.Add(a.AssociationSet);
        }

        // 0..1 to 0..1 associations get foreign key synchronisation only, with no key restore.
        foreach (Relationship a in conceptualSchema.Associations.Where(a => a.Ends[0].Multiplicity == "0..1" && a.Ends[1].Multiplicity == "0..1").ToList())
        {
            a.AssociationSet.IsForeignKeyUpdate = true;
            model.BulkSaveOrder.SyncAssociationSets.Add(a.AssociationSet);
        }
    }

    /// <summary>
    /// Resolves one schema in place. Indexes come first because every later step looks names up
    /// through them. Entity types are resolved before associations, and association sets before
    /// entity sets. isStoreModel changes two things: store associations must carry a referential
    /// constraint, and store sets get a default Table name.
    /// </summary>
    internal static void ProcessSchema(Schema CSDL, bool isStoreModel = false)
    {
        BuildLookupIndexes(CSDL);
        ResolveComplexTypes(CSDL, isStoreModel);
        ResolveEntityTypes(CSDL, isStoreModel);
        ResolveEnumTypes(CSDL, isStoreModel);
        ResolveAssociations(CSDL, isStoreModel);
        ResolveAssociationSets(CSDL, isStoreModel);
        ResolveEntitySets(CSDL, isStoreModel);
    }

    /// <summary>
    /// Sets each complex type property's owner and type. Names without a dot are converted to CLR
    /// types by ConvertStringToType; dotted names are resolved to a complex or enum type of the
    /// same schema.
    /// </summary>
    internal static void ResolveComplexTypes(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.ComplexTypes.ForEach(ct =>
        {
            ct.Properties.ForEach(p => p.ParentEntity = ct);
            ct.Properties.Where(p => !p.TypeName.Contains(".")).ToList().ForEach(p => p.Type = p.TypeName.ConvertStringToType(null));
            ct.Properties.Where(p => p.TypeName.Contains(".")).ToList().ForEach(p => ResolveQualifiedPropertyType(CSDL, p));
        });
    }

    /// <summary>
    /// For each entity type, marks computed properties (StoreGeneratedPattern Computed) and
    /// concurrency properties (ConcurrencyMode Fixed). It also links key refs to their properties
    /// and flags them as primary keys, resolves property types as for complex types, and links
    /// navigation properties to their association and role ends. Finally it resolves the base type
    /// by the last segment of its name.
    /// </summary>
    internal static void ResolveEntityTypes(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.EntityTypes.ForEach(et =>
        {
            et.Properties.ForEach(p => p.ParentEntity = et);
            et.Properties.ForEach(p => p.IsComputed = p.StoreGeneratedPattern == "Computed");
            et.Properties.ForEach(p => p.IsConcurrency = p.ConcurrencyMode == "Fixed");
            et.NavigationProperties.ForEach(p => p.ParentEntity = et);
            if (et.Key != null)
            {
                // A key ref naming an undeclared property throws from the indexer.
                et.Key.PropertyRefs.ForEach(p => p.Property = et.PropertiesByName[p.Name]);
                et.Key.PropertyRefs.ForEach(p => p.Property.IsPrimaryKey = true);
            }
            et.Properties.Where(p => !p.TypeName.Contains(".")).ToList().ForEach(p => p.Type = p.TypeName.ConvertStringToType(null));
            et.Properties.Where(p => p.TypeName.Contains(".")).ToList().ForEach(p => ResolveQualifiedPropertyType(CSDL, p));
            et.NavigationProperties.ForEach(np =>
            {
                string associationName = np.Relationship.SplitLast(".");
                var association = CSDL.AssociationsByName[associationName];
                var roleEndA = association.Ends.Single(e => e.Role == np.FromRole);
                var roleEndB = association.Ends.Single(e => e.Role == np.ToRole);
                np.Association = association;
                // ParentRelationship is set only here, so association ends that no navigation
                // property names keep it unset, and CollectAssociationRelationships skips them.
                roleEndA.ParentRelationship = association;
                roleEndB.ParentRelationship = association;
                np.FromRoleEnd = roleEndA;
                np.ToRoleEnd = roleEndB;
            });
            if (String.IsNullOrEmpty(et.BaseTypeName) == false)
            {
                string baseTypeName = et.BaseTypeName.SplitLast(".");
                et.BaseType = CSDL.EntityTypesByName[baseTypeName];
            }
        });
    }

    /// <summary>
    /// Uses the last segment of a dotted type name. A matching complex type wins over an enum type
    /// of the same name, and a name matching neither throws.
    /// </summary>
    private static void ResolveQualifiedPropertyType(Schema CSDL, Property p)
    {
        string typeName = p.TypeName.SplitLast(".");
        var type = CSDL.ComplexTypesByName.GetValueOrDefault(typeName);
        var enumType = CSDL.EnumTypesByName.GetValueOrDefault(typeName);
        if (type != null) { p.IsComplex = true; p.ComplexType = type; }
        else if (enumType != null) { p.IsEnum = true; p.EnumType = enumType; }
        else { throw new Exception(string.Format("Cannot find Entity Type or Enum Type for column {0} with Type: {1}", p.Name, p.TypeName)); }
    }

    /// <summary>
    /// An enum without an underlying type name is given int.
    /// </summary>
    internal static void ResolveEnumTypes(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.EnumTypes.ForEach(et =>
        {
            if (!string.IsNullOrEmpty(et.UnderlyingTypeName))
                et.Type = et.UnderlyingTypeName.ConvertStringToType(null);
            else
                et.Type = typeof(int);
        });
    }

    /// <summary>
    /// Links each association end to its entity type and, when there is a referential constraint,
    /// copies the principal and dependent entity types onto it. Store associations without a
    /// constraint are rejected, since PartitionEntitySets reads the constraint of every store
    /// association. Ends[0] and Ends[1] are assumed to exist.
    /// </summary>
    internal static void ResolveAssociations(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.Associations.ForEach(a =>
        {
            a.Ends.ForEach(ae => ae.EntityType = CSDL.EntityTypesByName[ae.Type.SplitLast(".")]);
            var firstEnd = a.Ends[0];
            var secondEnd = a.Ends[1];
            if (isStoreModel && a.ReferentialConstraint == null)
            {
                throw new Exception(string.Format("Invalid storage model. No referential constaint has been found for association: {0}", a.Name));
            }

            if (a.ReferentialConstraint != null)
            {
                // A role that matches neither end falls through to the second end.
                var dependent = a.ReferentialConstraint.Dependent.Role == firstEnd.Role ? firstEnd : secondEnd;
                var principal = a.ReferentialConstraint.Principal.Role == firstEnd.Role ? firstEnd : secondEnd;
                a.ReferentialConstraint.Dependent.EntityType = dependent.EntityType;
                a.ReferentialConstraint.Principal.EntityType = principal.EntityType;
            }
        });
    }

    /// <summary>
    /// Links each entity set and its entity type both ways; when two sets use one type, the type
    /// keeps the last set. Store sets without a Table value take their set name, so set Orders maps
    /// to table Orders.
    /// </summary>
    internal static void ResolveEntitySets(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.EntityContainer.EntitySets.ForEach(s =>
        {
            var entityTypeName = s.EntityTypeName.SplitLast(".");
            var schemaEntityType = CSDL.EntityTypesByName[entityTypeName];
            s.EntityType = schemaEntityType;
            schemaEntityType.EntitySet = s;
        });

        if (isStoreModel)
            CSDL.EntityContainer.EntitySets.ForEach(s => s.Table = string.IsNullOrEmpty(s.Table) ? s.Name : s.Table);
    }

    /// <summary>
    /// Links each association set to its association, and each set end to the association end and
    /// entity set it names. Each end is added to that entity set's AssociationSetEnds, which
    /// CollectAssociationRelationships and the forced release in PartitionEntitySets read. Sets
    /// naming an unknown association are skipped; an unknown entity set name throws.
    /// </summary>
    internal static void ResolveAssociationSets(Schema CSDL, bool isStoreModel = false)
    {
        CSDL.EntityContainer.AssociationSets.ForEach(s =>
        {
            var associationName = s.AssociationName.SplitLast(".");
            var association = CSDL.AssociationsByName.GetValueOrDefault(associationName);
            if (association == null)
                return;
            s.Association = association;
            association.AssociationSet = s;
            s.Ends.ForEach(se =>
            {
                var associationEnd = association.Ends.Single(e => e.Role == se.Role);
                se.AssociationEnd = associationEnd;
                associationEnd.AssociationSetEnd = se;

                var entityAssociationSetEnd = CSDL.EntityContainer.EntitySetsByName[se.EntitySetName];
                se.EntitySet = entityAssociationSetEnd;

                entityAssociationSetEnd.AssociationSetEnds.Add(se);
            });
        });
    }

    /// <summary>
    /// Uses the document from EntityFrameworkManager.ModelEdmxFactory when one is set and returns
    /// non-null; otherwise writes the EDMX from the context. With TmpStoredModelEdmx on, each
    /// loaded document's text is appended to TmpModelEdmx.
    /// </summary>
    internal static DbModel LoadModelFromEdmx(DbContext db)
    {
        XDocument xmlDoc = null;
        if (EntityFrameworkManager.ModelEdmxFactory != null)
            xmlDoc = EntityFrameworkManager.ModelEdmxFactory(db);

        xmlDoc = xmlDoc ?? EdmxMappingExtensions.WriteEdmxDocument(db);
        if (EntityFrameworkManager.TmpStoredModelEdmx)
        {
            if (EntityFrameworkManager.TmpModelEdmx == null)
                EntityFrameworkManager.TmpModelEdmx = "";
            EntityFrameworkManager.TmpModelEdmx += xmlDoc.ToString();
        }

        return ParseModel(xmlDoc);
    }

    /// <summary>
    /// Parses a full EDMX document. Namespaces are stripped so plain element names match. The first
    /// child under Runtime of each of ConceptualModels, StorageModels and Mappings is deserialized,
    /// and only the first entity container of each is used.
    /// </summary>
    public static DbModel ParseModel(XDocument xmlDoc)
    {
        DbModel model = new DbModel();
        var modelXML = xmlDoc.Root.StripNamespaces();
        var conceptualModelStr = modelXML.Element("Runtime").Element("ConceptualModels").Elements().ElementAt(0).ToString();
        var storageModelStr = modelXML.Element("Runtime").Element("StorageModels").Elements().ElementAt(0).ToString();
        var storageMappingStr = modelXML.Element("Runtime").Element("Mappings").Elements().ElementAt(0).ToString();

        model.ConceptualModel = conceptualModelStr.DeserializeXml<Schema>();
        model.StoreModel = storageModelStr.DeserializeXml<Schema>();
        model.MappingModel = storageMappingStr.DeserializeXml<SchemaMapping>();

        model.ConceptualModel.EntityContainer = model.ConceptualModel.EntityContainers[0];
        model.StoreModel.EntityContainer = model.StoreModel.EntityContainers[0];
        model.MappingModel.EntityContainerMapping = model.MappingModel.EntityContainerMappings[0];

        // The conceptual schema is processed as non-store and the storage schema as store; both
        // must be resolved before BindMappings.
        ProcessSchema(model.ConceptualModel, false);
        ProcessSchema(model.StoreModel, true);
        BindMappings(model.MappingModel, model.ConceptualModel, model.StoreModel);
        return model;
    }

    /// <summary>
    /// Gathers the CSDL, SSDL and MSL documents of every model the context names, or of the model
    /// named in its connection when none is found. Each kind is combined into one string joined by
    /// splitString, which ParseMultiModel splits apart again.
    /// </summary>
    internal static DbModel LoadMultiModel(DbContext db)
    {
        var splitString = "---zzz_multi_model_split_zzz---";
        // Get all model names
        var modelNames = ModelResourceExtensions.GetModelNames(db);
        if (modelNames.Count == 0)
            modelNames.Add(ModelResourceExtensions.GetModelNameFromConnection(db));

        // Combine all documents of each kind
        string xmlCSDL = ModelResourceExtensions.GetCombinedCsdl(db, modelNames, splitString);
        string xmlSSDL = ModelResourceExtensions.GetCombinedSsdl(db, modelNames, splitString);
        string xmlCSSM = ModelResourceExtensions.GetCombinedMsl(db, modelNames, splitString);

        return ParseMultiModel(xmlCSDL, xmlSSDL, xmlCSSM, splitString);
    }

    /// <summary>
    /// Merges several documents of each kind into one. The first piece becomes the document, and
    /// each later piece's root children are appended to its root, so two CSDL schemas yield one
    /// Schema element holding both sets of types. Empty pieces are dropped and each piece is
    /// trimmed before parsing.
    /// </summary>
    public static DbModel ParseMultiModel(string conceptualModelStr, string storageModelStr, string storageMappingStr, string splitString)
    {
        DbModel model = new DbModel();
        // Parse all documents and merge them
        XDocument xmlCSDL = null;
        XDocument xmlSSDL = null;
        XDocument xmlCSSM = null;
        foreach (string xml in conceptualModelStr.Split(new[] { splitString }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (xmlCSDL == null)
                xmlCSDL = XDocument.Parse(xml.Trim());
            else
                xmlCSDL.Root.Add(XDocument.Parse(xml.Trim()).Root.Elements());
        }

        foreach (string xml in storageModelStr.Split(new[] { splitString }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (xmlSSDL == null)
                xmlSSDL = XDocument.Parse(xml.Trim());
            else
                xmlSSDL.Root.Add(XDocument.Parse(xml.Trim()).Root.Elements());
        }
        foreach (string xml in storageMappingStr.Split(new[] { splitString }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (xmlCSSM == null)
                xmlCSSM = XDocument.Parse(xml.Trim());
            else
                xmlCSSM.Root.Add(XDocument.Parse(xml.Trim()).Root.Elements());
        }

        var modelCSDL = xmlCSDL.Root.StripNamespaces();
        var modelSSDL = xmlSSDL.Root.StripNamespaces();
        var modelCSSM = xmlCSSM.Root.StripNamespaces();

        var conceptualModelNew = modelCSDL.ToString();
        var storageModelNew = modelSSDL.ToString();
        var storageMappingNew = modelCSSM.ToString();

        model.ConceptualModel = conceptualModelNew.DeserializeXml<Schema>();
        model.StoreModel = storageModelNew.DeserializeXml<Schema>();
        model.MappingModel = storageMappingNew.DeserializeXml<SchemaMapping>();

        model.ConceptualModel.EntityContainer = model.ConceptualModel.EntityContainers[0];
        model.StoreModel.EntityContainer = model.StoreModel.EntityContainers[0];
        model.MappingModel.EntityContainerMapping = model.MappingModel.EntityContainerMappings[0];

        // If multiple containers exist, merge them
        model.ConceptualModel.EntityContainer.EntitySets.AddRange(model.ConceptualModel.EntityContainers.Skip(1).SelectMany(e => e.EntitySets));
        model.StoreModel.EntityContainer.EntitySets.AddRange(model.StoreModel.EntityContainers.Skip(1).SelectMany(e => e.EntitySets));
        model.MappingModel.EntityContainerMapping.EntitySetMappings.AddRange(model.MappingModel.EntityContainerMappings.Skip(1).SelectMany(e => e.EntitySetMappings));

        ProcessSchema(model.ConceptualModel, false);
        ProcessSchema(model.StoreModel, true);
        BindMappings(model.MappingModel, model.ConceptualModel, model.StoreModel);
        return model;
    }

    /// <summary>
    /// Builds the name dictionaries that the resolve steps use. ToDictionary throws
    /// ArgumentException on a duplicate key. Any exception in the first attempt rebuilds every
    /// index through ToDictionaryUnique, passing a label for each index.
    /// </summary>
    internal static void BuildLookupIndexes(Schema CSDL)
    {
        try
        {
            CSDL.AssociationsByName = CSDL.Associations.ToDictionary(t => t.Name);
            CSDL.ComplexTypesByName = CSDL.ComplexTypes.ToDictionary(e => e.Name);
            CSDL.EnumTypesByName = CSDL.EnumTypes.ToDictionary(e => e.Name);
            CSDL.EntityTypesByName = CSDL.EntityTypes.ToDictionary(e => e.Name);

            CSDL.EntityContainer.AssociationSetsByName = CSDL.EntityContainer.AssociationSets.ToDictionary(a => a.Name);
            // Keyed by the association each set refers to; this index serves the fallback lookup
            // in BindAssociationSetMappings.
            CSDL.EntityContainer.AssociationTypesByName = CSDL.EntityContainer.AssociationSets.ToDictionary(e => e.AssociationName);
            CSDL.EntityContainer.EntitySetsByName = CSDL.EntityContainer.EntitySets.ToDictionary(e => e.Name);
            CSDL.ComplexTypes.ForEach(t =>
            {
                t.PropertiesByName = t.Properties.ToDictionary(p => p.Name);
                t.NavigationPropertiesByName = t.NavigationProperties.ToDictionary(p => p.Name);
            });
            CSDL.EntityTypes.ForEach(t =>
            {
                t.PropertiesByName = t.Properties.ToDictionary(p => p.Name);
                t.NavigationPropertiesByName = t.NavigationProperties.ToDictionary(p => p.Name);
            });
        }
        catch
        {
            CSDL.AssociationsByName = CSDL.Associations.ToDictionaryUnique(e => e.Name, "Index_Associations_Name");
            CSDL.ComplexTypesByName = CSDL.ComplexTypes.ToDictionaryUnique(e => e.Name, "Index_ComplexTypes_Name");

            CSDL.EnumTypesByName = CSDL.EnumTypes.ToDictionaryUnique(e => e.Name, "Index_EnumTypes_Name");
            CSDL.EntityTypesByName = CSDL.EntityTypes.ToDictionaryUnique(e => e.Name, "Index_EntityTypes_Name");
            CSDL.EntityContainer.AssociationSetsByName = CSDL.EntityContainer.AssociationSets.ToDictionaryUnique(e => e.Name, "Index_AssociationSets_Name");
            CSDL.EntityContainer.AssociationTypesByName = CSDL.EntityContainer.AssociationSets.ToDictionaryUnique(e => e.AssociationName, "Index_AssociationSets_AssociationName");
            CSDL.EntityContainer.EntitySetsByName = CSDL.EntityContainer.EntitySets.ToDictionaryUnique(e => e.Name, "Index_EntitySets_Name");

            CSDL.ComplexTypes.ForEach(t =>
            {
                t.PropertiesByName = t.Properties.ToDictionaryUnique(e => e.Name, "ComplexTypes_Index_Properties_Name");
                t.NavigationPropertiesByName = t.NavigationProperties.ToDictionaryUnique(e => e.Name, "ComplexTypes_Index_NavigationProperties_Name");
            });
            CSDL.EntityTypes.ForEach(t =>
            {
                t.PropertiesByName = t.Properties.ToDictionaryUnique(e => e.Name, "EntityTypes_Index_Properties_Name");
                t.NavigationPropertiesByName = t.NavigationProperties.ToDictionaryUnique(e => e.Name, "EntityTypes_Index_NavigationProperties_Name");
            });
        }
    }

    /// <summary>
    /// Builds the model for a context. If its store metadata has a CodeFirstDatabase container, it
    /// is loaded through its EDMX unless ForceDatabaseFirst is set. Other contexts are loaded from
    /// their model documents.
    /// </summary>
    public static DbModel LoadDbModel(DbContext db)
    {
        var metadata = ((System.Data.Entity.Infrastructure.IObjectContextAdapter)db).ObjectContext.MetadataWorkspace;

        System.Data.Entity.Core.Metadata.Edm.EntityContainer container;
        // The container lookup ignores case and searches the store space (SSpace).
        bool useEdmx = !EntityFrameworkManager.ForceDatabaseFirst && metadata.TryGetEntityContainer("CodeFirstDatabase", true, System.Data.Entity.Core.Metadata.Edm.DataSpace.SSpace, out container);

        DbModel model = null;
        try
        {
            model = useEdmx ? LoadModelFromEdmx(db) : LoadMultiModel(db);
        }
        catch (NotSupportedException e)
        {
            var throwException = true;
            // Only this exact NotSupportedException message, raised when the EDMX is requested
            // from a Database First or Model First context, leads to a retry from the model
            // documents. A failure in that retry is discarded, and the original exception is
            // rethrown with throw, keeping its stack.
            if (useEdmx && e.Message == "Creating a DbModelBuilder or writing the EDMX from a DbContext created using Database First or Model First is not supported. EDMX can only be obtained from a Code First DbContext created without using an existing DbCompiledModel.")
            {
                try
                {
                    model = LoadMultiModel(db);
                    throwException = false;
                }
                catch
                {
                    // ignored
                }
            }

            if (throwException)
                throw;
        }

        // The order BulkSaveChanges writes the sets in is part of the model.
        PopulateModelSets(model, model.MappingModel, model.ConceptualModel, model.StoreModel);
        return model;
    }
    #endregion
}
