using System;
using System.Reflection;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// One store column of a mapped type and how its value is read from an entity: through the
    /// dotted AccessorPath (a property, a complex property's member, or a navigation property's
    /// key), as a constant (a discriminator condition), or, for an independent association, from
    /// the related end named by UnderlyingAssociationSetName and UnderlyingAssociationEndName.
    /// </summary>
    public class ScalarAccessorMapping
    {
        public string AccessorPath { get; set; }

        public string ColumnName { get; set; }

        public Type Type { get; set; }

        public bool IsStorageMapped { get; set; }

        public bool IsComputed { get; set; }

        public bool IsConcurrency { get; set; }

        public bool IsIdentity { get; set; }

        /// <summary>A foreign key column; its default value (0, Guid.Empty, "") is written as null.</summary>
        public bool IsExternalKey { get; set; }

        public bool UseIsNullColumn { get; set; }

        /// <summary>The value written for a condition column, whatever the entity holds.</summary>
        public object ConstantValue { get; set; }

        /// <summary>The column holds the key of an independent association's related end.</summary>
        public bool IsMappedDirectedToAssociationTable { get; set; }

        public string UnderlyingAssociationSetName { get; set; }

        public string UnderlyingAssociationEndName { get; set; }

        /// <summary>False when a member of the path is missing on the entity, or a member before the last is null.</summary>
        public bool CanGetValue(object entity)
        {
            if (ConstantValue != null)
            {
                return true;
            }

            object current = entity;
            string[] members = AccessorPath.Split('.');
            for (int i = 0; i < members.Length; i++)
            {
                if (current == null)
                {
                    return false;
                }

                MemberInfo member = FindMember(current.GetType(), members[i]);
                if (member == null)
                {
                    return false;
                }

                current = ReadMember(member, current);
            }

            return true;
        }

        /// <summary>The value at the end of AccessorPath; null when a member on the way is null.</summary>
        public object GetValue(object entity)
        {
            if (ConstantValue != null)
            {
                return ConstantValue;
            }

            object current = entity;
            foreach (string name in AccessorPath.Split('.'))
            {
                if (current == null)
                {
                    return null;
                }

                MemberInfo member = FindMember(current.GetType(), name);
                if (member == null)
                {
                    throw new Exception(string.Format("The member '{0}' of the path '{1}' was not found on type '{2}'.", name, AccessorPath, current.GetType().Name));
                }

                current = ReadMember(member, current);
            }

            return current;
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }

                FieldInfo field = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        private static object ReadMember(MemberInfo member, object instance)
        {
            PropertyInfo property = member as PropertyInfo;
            return property != null ? property.GetValue(instance, null) : ((FieldInfo)member).GetValue(instance);
        }
    }
}
