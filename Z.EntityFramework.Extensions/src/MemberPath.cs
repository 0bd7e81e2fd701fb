/*
 * Holds a chain of reflected properties or fields and evaluates it as a dotted member path against
 * an object. The getters start at the given object and feed each member's value into the next
 * lookup. SetValue reads through all but the final member, then assigns that final member on the
 * object reached. Last is stored apart from Members, so replacing Members leaves it unchanged.
 */
using System.Linq;
using System.Reflection;

internal class MemberPath
{
    private System.Collections.ObjectModel.ReadOnlyCollection<MemberInfo> memberInfos;

    private System.Reflection.MemberInfo memberInfo;

    public MemberPath(System.Collections.ObjectModel.ReadOnlyCollection<System.Reflection.MemberInfo> memberInfos)
    {
        this.memberInfos = memberInfos;
        // Last is the final member, or null when the collection is empty.
        this.memberInfo = memberInfos.LastOrDefault();
    }

    public MemberPath(System.Reflection.MemberInfo memberInfo)
    {
        // With a null member both fields stay null, so Members is null too.
        if (memberInfo != null)
        {
            this.memberInfos = new System.Collections.ObjectModel.ReadOnlyCollection<System.Reflection.MemberInfo>(new[] { memberInfo });
            this.memberInfo = memberInfo;
        }
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<System.Reflection.MemberInfo> Members
    {
        get
        {
            return memberInfos;
        }

        internal set
        {
            memberInfos = value;
        }
    }

    public System.Reflection.MemberInfo Last
    {
        get
        {
            return memberInfo;
        }

        set
        {
            memberInfo = value;
        }
    }

    public object GetValue(object obj)
    {
        object res = obj;
        // Each step reads from the previous result; a member that is neither property nor field
        // leaves the value unchanged, and an empty chain returns obj itself.
        foreach (var pi in Members)
        {
            if (pi is PropertyInfo)
            {
                res = (pi as PropertyInfo).GetValue(res, null);
            }
            else if (pi is FieldInfo)
            {
                res = (pi as FieldInfo).GetValue(res);
            }
        }

        return res;
    }

    public T GetValue<T>(object obj)
    {
        object res = obj;
        foreach (var pi in Members)
        {
            if (pi is PropertyInfo)
            {
                res = (pi as PropertyInfo).GetValue(res, null);
            }
            else if (pi is FieldInfo)
            {
                res = (pi as FieldInfo).GetValue(res);
            }
        }

        // Casting a null result to a non-nullable value type throws.
        return (T)res;
    }

    public void SetValue(object obj, object value)
    {
        // For path A.B.C on x: index 0 sets obj to x.A, index 1 sets it to x.A.B, and index 2
        // assigns value to C on that object.
        for (int index = 0; index < Members.Count; index++)
        {
            var pi = Members[index];

            if (index == Members.Count - 1)
            {
                var propInfo = pi as PropertyInfo;
                if (propInfo != null)
                {
                    (pi as PropertyInfo).SetValue(obj, value, null);
                }
                else if (pi is FieldInfo)
                {
                    (pi as FieldInfo).SetValue(obj, value);
                }
            }
            else
            {
                if (pi is PropertyInfo)
                {
                    obj = (pi as PropertyInfo).GetValue(obj, null);
                }
                else if (pi is FieldInfo)
                {
                    obj = (pi as FieldInfo).GetValue(obj);
                }
            }
        }
    }

    public override string ToString()
    {
        // Joins member names with dots, for example Address.City.
        return string.Join(".", Members.Select(i => i.Name).ToArray());
    }
}
