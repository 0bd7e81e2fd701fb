using System;
using System.Linq;

namespace NorraZo
{
    // This class allows you to create an intance of a class that
    // derives from MarshalByRefObject and have it execute in another AppDomain.
    //
    // The current implementation doesn't require the caller to hold on to a reference to the
    // AppDomain yet allows the caller to explicitly dispose off the isolated object.
    public sealed class Isolated<T> : IDisposable where T : MarshalByRefObject
    {
        // Create an instance of type T in it's own AppDomain
        // Optionally access the boxed instance via the 'Value' property
        public Isolated()
        {
            // Copies the current setup so the new domain probes the same base directory and uses
            // the same config file.
            _domain = AppDomain.CreateDomain("Isolated:" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            var type = typeof(T);

            // Note: some deeper magic happening that you should know about, even when
            // you're instantiating an object via a 'local' AppDomain.
            //
            // When AppDomain.CreateInstanceAndUnwrap is called, if the object instantiated in
            // the new Appdomain derives from MarshalByRefObject, the call will actually return
            // a Transparent Proxy (that acts as the un-boxer/marshaler).
            // If the type does not derive from MarshalByRefObject, the returned object will NOT
            // be a 'reference' to the object constructed in the new AppDomain, but actually a deep copy.
            _value = (T)_domain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
        }

        /// <summary>
        /// This is a proxy into the other domain. Each call crosses the boundary, so arguments and
        /// results must be serializable or marshal-by-reference.
        /// </summary>
        public T Value
        {
            get { return _value; }
        }

        public void Dispose()
        {
            // Unloading the domain releases everything loaded in it. A second Dispose does
            // nothing, but calls through Value fail once the domain is gone.
            if (_domain != null)
            {
                AppDomain.Unload(_domain);
                _domain = null;
            }
        }

        private AppDomain _domain;

        private T _value;
    }
}
