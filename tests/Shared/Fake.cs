using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

/// <summary>
/// Stands in for one of the program's services: each call is answered by the given function.
/// Linked into the test projects that need it.
/// </summary>
public class Fake<T> : RealProxy
{
    private readonly Func<IMethodCallMessage, object> _answer;

    private Fake(Func<IMethodCallMessage, object> answer) : base(typeof(T))
    {
        _answer = answer;
    }

    public static T Of(Func<IMethodCallMessage, object> answer) => (T)new Fake<T>(answer).GetTransparentProxy();

    public override IMessage Invoke(IMessage msg)
    {
        var call = (IMethodCallMessage)msg;
        try
        {
            return new ReturnMessage(_answer(call), null, 0, call.LogicalCallContext, call);
        }
        catch (Exception e)
        {
            return new ReturnMessage(e, call);
        }
    }
}
