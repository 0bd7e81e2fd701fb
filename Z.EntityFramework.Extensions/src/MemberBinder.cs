using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Binds a member name given as text to a type: "Name" or "Address.City" gives the member chain,
/// a "(?i:)" prefix matches the names ignoring case, and "[key]" (or any name on a dictionary
/// item such as an ExpandoObject) reads the item by key or position.
/// </summary>
internal class MemberBinder
{
    public Type Type;
    public string MemberName;
    public MemberInfo[] Members;
    public object IndexKey;

    public MemberBinder(Type type, string memberName)
    {
        Type = type;
        MemberName = memberName;

        var name = memberName;
        var ignoreCase = false;
        if (name.StartsWith("(?i:)", StringComparison.Ordinal))
        {
            ignoreCase = true;
            name = name.Substring(5);
        }

        if (name.StartsWith("[", StringComparison.Ordinal) && name.EndsWith("]", StringComparison.Ordinal))
        {
            var key = name.Substring(1, name.Length - 2);
            int position;
            IndexKey = int.TryParse(key, out position) ? (object)position : key;
            return;
        }

        if (typeof(IDictionary<string, object>).IsAssignableFrom(type))
        {
            IndexKey = name;
            return;
        }

        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var members = new List<MemberInfo>();
        var current = type;
        foreach (var part in name.Split('.'))
        {
            var member = (MemberInfo)current.GetProperties().FirstOrDefault(p => string.Equals(p.Name, part, comparison) && p.GetIndexParameters().Length == 0)
                         ?? current.GetFields().FirstOrDefault(f => string.Equals(f.Name, part, comparison));
            if (member == null)
                throw new Exception(string.Format("The member '{0}' could not be found on the type '{1}'.", part, current.FullName));

            members.Add(member);
            current = member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
        }

        Members = members.ToArray();
    }
}
