using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ShopManager.Tests
{
    /// <summary>
    /// A service of the unit as a test gives it: each method named is answered by its function
    /// (from the call's arguments) and the calls are kept; a method not named fails the test.
    /// </summary>
    public class Answering<T> : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> _answers;

        private Answering(Dictionary<string, Func<object[], object>> answers) : base(typeof(T))
        {
            _answers = answers;
        }

        public List<string> Calls { get; } = new List<string>();

        public static T Service(Dictionary<string, Func<object[], object>> answers, out List<string> calls)
        {
            var proxy = new Answering<T>(answers);
            calls = proxy.Calls;
            return (T)proxy.GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            Calls.Add(call.MethodName + "(" + string.Join(", ", call.InArgs) + ")");
            return new ReturnMessage(_answers[call.MethodName](call.InArgs), null, 0, call.LogicalCallContext, call);
        }
    }
}
