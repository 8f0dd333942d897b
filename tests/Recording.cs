using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Switchboard;

/// <summary>
/// Hands every call on to a switchboard and records it, so a test sees what the controller asks
/// of the rig.
/// </summary>
public class Recording : DispatchProxy
{
    private ISwitchboard Target;
    public readonly ConcurrentQueue<(string Name, object[] Args)> Calls = new ConcurrentQueue<(string, object[])>();
    /// <summary>Runs with each call's name before the call is handed on.</summary>
    public Action<string> BeforeCall = name => { };

    public static ISwitchboard Wrap(ISwitchboard target, out Recording recording)
    {
        var proxy = Create<ISwitchboard, Recording>();
        recording = (Recording)(object)proxy;
        recording.Target = target;
        return proxy;
    }

    /// <summary>The names of the calls recorded, less property reads.</summary>
    public List<string> Names() => Calls.Select(x => x.Name).Where(x => !x.StartsWith("get_")).ToList();

    protected override object Invoke(MethodInfo method, object[] args)
    {
        Calls.Enqueue((method.Name, args));
        BeforeCall(method.Name);
        try
        {
            return method.Invoke(Target, args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}
