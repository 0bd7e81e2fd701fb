/*
 * Returns the string held by the DashStyleStringAttribute on the DashStyle member whose name
 * matches the value, found through reflection.
 */
using System;
using System.Reflection;

namespace LORRANIA.Charts
{
    public static class DashStyleHelper
    {
        public static string Value(this DashStyle ds)
        {
            Type type = typeof(DashStyle);

            MemberInfo[] memInfo = type.GetMember(ds.ToString());

            // A value with no named member, or a member without the attribute, leaves an empty
            // array here and the index below throws.
            object[] attributes = memInfo[0].GetCustomAttributes(typeof(DashStyleStringAttribute),
                                                                 false);

            return ((DashStyleStringAttribute)attributes[0]).Value;
        }
    }
}
