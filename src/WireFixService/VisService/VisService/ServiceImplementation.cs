/*
 * Duplex named-pipe service that lets tray clients subscribe to connection-state pushes and
 * request rescans. WCF creates an instance per call, so the subscriber list, last state and last
 * address are static and shared. InterfaceTrack calls Changed, which stores the values and pushes
 * them to every subscriber. A new subscriber gets the stored values at once, and RescanConnection
 * raises scanDemand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall,
    ConcurrencyMode = ConcurrencyMode.Reentrant,
    IncludeExceptionDetailInFaults = true,
    AutomaticSessionShutdown = false)]
class ServiceImplementation : IServiceNotify
{
    static readonly List<IClientCallback> TrayChannels = new List<IClientCallback>();
    static string lastIp;
    static bool state;

    public void SubscribeClient()
    {
        var callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();

        // The initial push runs on a task, so SubscribeClient returns before the callback. The
        // client is added only after that push returns; if it throws, Add is never reached.
        Task.Factory.StartNew(() =>
            {
                callback.CallToTray(state, lastIp);
                TrayChannels.Add(callback);
            });
    }

    public void UnSubscribeClient()
    {
        var callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();
        // Removing a channel that is not in the list changes nothing.
        TrayChannels.Remove(callback);
    }

    public void RescanConnection()
    {
        // scanDemand is null until InterfaceTrack.Init attaches its handler.
        if (scanDemand != null)
        {
            scanDemand();
        }
    }

    public static void Changed(bool _state, string ip)
    {
        lastIp = ip;
        state = _state;

        // Walking backwards keeps RemoveAt from shifting entries not yet visited: with three
        // clients where index 1 fails, index 0 is still called next.
        for(int i= TrayChannels.Count - 1; i > -1; i--)
        {
            try
            {
                TrayChannels[i].CallToTray(state, ip);
            }
            catch(Exception e)
            {
                //The client seems to be closing. Remove it from list.
                TrayChannels.RemoveAt(i);
            }
        }
    }

    public static event Action scanDemand;

    public long Ping()
    {
        // Returns the service's local time in ticks, which a client can use to check that the
        // service answers.
        return DateTime.Now.Ticks;
    }
}

public interface IClientCallback
{
    /// <summary>
    /// One-way, so a push does not wait for the client to reply.
    /// </summary>
    [OperationContract(IsOneWay = true)]
    void CallToTray(bool state, string ip);
}

[ServiceContract(CallbackContract = typeof(IClientCallback))]
public interface IServiceNotify
{
    [OperationContract]
    void SubscribeClient();

    [OperationContract]
    void UnSubscribeClient();

    [OperationContract]
    void RescanConnection();

    [OperationContract]
    long Ping();

}
