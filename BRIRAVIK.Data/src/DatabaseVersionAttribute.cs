/*
 * Assembly-level attribute that records a database version string, readable through GetVersion;
 * the parameterless form stores an empty string.
 */
using System;

namespace BRIRAVIK.Data
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class DatabaseVersionAttribute : Attribute
    {
        private readonly string Version;

        public DatabaseVersionAttribute()
            : this(string.Empty)
        {
        }

        public DatabaseVersionAttribute(string version)
        {

            this.Version = version;
        }

        public string GetVersion()
        {
            return Version;
        }

    }
}
