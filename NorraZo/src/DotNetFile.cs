using System;
using System.IO.Compression;

namespace NorraZo
{
    public class DotNetFile : MarshalByRefObject  // Just to make sure AppDomains don't get weird when called.
    {
        public string GetVersion(string fileName)
        {
            // Reflection-only load reads the version metadata without running any code from the
            // file.
            var assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(fileName);
            return assembly.GetName().Version.ToString();
        }
    }
}
