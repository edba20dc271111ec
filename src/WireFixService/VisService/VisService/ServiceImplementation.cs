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
    static readonly List<IClientCallback> TarysChanel = new List<IClientCallback>();
    static string lastIp;
    static bool state;

    public void SubscribeClient()
    {
        var callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();

        Task.Factory.StartNew(() =>
            {
                callback.CallToTray(state, lastIp);
                TarysChanel.Add(callback);
            });
    }

    public void UnSubscribeClient()
    {
        var callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();
        TarysChanel.Remove(callback);
    }

    public void RescanConnection()
    {
        if (scanDemond != null)
        {
            scanDemond();
        }
    }

    public static void Changed(bool _state, string ip)
    {
        lastIp = ip;
        state = _state;

        for(int i= TarysChanel.Count - 1; i > -1; i--)
        {
            try
            {
                TarysChanel[i].CallToTray(state, ip);
            }
            catch(Exception e)
            {
                //The client seems to be closing. Remove it from list.
                TarysChanel.RemoveAt(i);
            }
        }
    }

    public static event Action scanDemond;

    public long Ping()
    {
        return DateTime.Now.Ticks;
    }
}

public interface IClientCallback
{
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
