/*
 * Tests Core's change reports and VisService's running parts. A local net.tcp host of
 * ServiceImplementation is used, with recording trays as duplex callbacks, along with the version
 * HTTP endpoint, the embedded Core resource and a mono-service start. Parallel runs are turned off
 * because the tests share fixed ports and static service state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using CoreOp;
using VisService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class VisServiceTests
{
    /// <summary>
    /// The host and every client use this one address, so only one test may hold it at a time.
    /// </summary>
    const string Control = "net.tcp://127.0.0.1:13614/control";

    class Tray : IClientCallback
    {
        public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
        public void CallToTray(bool state, string ip) { Calls.Add(state + " " + ip); }

        /// <summary>
        /// Takes calls and discards non-matching ones until a match arrives, or until no call
        /// arrives for 5 seconds.
        /// </summary>
        public bool Receives(string call)
        {
            string got;
            while (Calls.TryTake(out got, 5000))
                if (got == call) return true;
            return false;
        }
    }

    static ServiceHost Host()
    {
        var host = new ServiceHost(typeof(ServiceImplementation));
        host.AddServiceEndpoint(typeof(IServiceNotify), new NetTcpBinding(SecurityMode.None), Control);
        host.Open();
        return host;
    }

    static IServiceNotify Subscribe(Tray tray)
    {
        var client = new DuplexChannelFactory<IServiceNotify>(tray, new NetTcpBinding(SecurityMode.None), Control).CreateChannel();
        client.SubscribeClient();
        var mark = Guid.NewGuid().ToString(); // SubscribeClient lists the tray from a task
        string got;
        // Broadcasts a unique mark until this tray echoes it back, up to 50 tries 200 ms apart, so
        // the tray is registered before the test continues. The echo is consumed here.
        for (var i = 0; i < 50 && !(tray.Calls.TryTake(out got, 200) && got == "False " + mark); i++)
            ServiceImplementation.Changed(false, mark);
        return client;
    }

    [Fact]
    public void CoreReportsOpenedAndClosedAddresses()
    {
        var calls = new List<string>();
        // Trace: the first call reports .1 and .2 opened. The second reports .3 opened and .1
        // closed. The third set is unchanged, so nothing is reported, and nothing is reported
        // after Dispose either.
        var core = new Core((ip, opened) => calls.Add(String.Join(".", ip) + " " + opened));
        core.AddInterfaces(new[] { new byte[] { 10, 0, 0, 1 }, new byte[] { 10, 0, 0, 2 } });
        core.AddInterfaces(new[] { new byte[] { 10, 0, 0, 2 }, new byte[] { 10, 0, 0, 3 } });
        core.AddInterfaces(new[] { new byte[] { 10, 0, 0, 2 }, new byte[] { 10, 0, 0, 3 } });
        core.Dispose();
        core.AddInterfaces(new byte[0][]);
        Assert.Equal(new[] { "10.0.0.1 True", "10.0.0.2 True", "10.0.0.3 True", "10.0.0.1 False" }, calls);
    }

    [Fact]
    public void InterfaceTrackPushesEachAddressToTheTray()
    {
        // Takes the first IPv4 address of any non-loopback interface; First throws if there is
        // none.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
        var host = Host();
        var tray = new Tray();
        Subscribe(tray);

        var track = new InterfaceTrack();

        // Expects this address to be pushed as opened once InterfaceTrack is constructed.
        Assert.True(tray.Receives("True " + address));
        track.Close();
        host.Close();
    }

    [Fact]
    public void ControlCallsReachTheServiceAndDropGoneTrays()
    {
        var host = Host();
        var tray = new Tray();
        var client = Subscribe(tray);
        ((ICommunicationObject)Subscribe(new Tray())).Abort();
        var rescanned = false;
        Action scan = () => rescanned = true;
        ServiceImplementation.scanDemand += scan;

        var before = DateTime.Now.Ticks;
        // Ping must return a tick count taken during the call.
        Assert.InRange(client.Ping(), before, DateTime.Now.Ticks);
        client.RescanConnection();
        ServiceImplementation.Changed(true, "192.0.2.9");

        // Detaches the handler from the static event so later tests don't trigger it.
        ServiceImplementation.scanDemand -= scan;
        Assert.True(rescanned);
        Assert.True(tray.Receives("True 192.0.2.9"));
        host.Close();
    }

    [Fact]
    public void VersionEndpointServesTheAssemblyVersion()
    {
        new Thread(InterfaceTrack.VersionHttpServer) { IsBackground = true }.Start();
        var version = typeof(InterfaceTrack).Assembly.GetName().Version;
        // The served counter counts good responses. The catch filter retries only until the first
        // success, up to 50 attempts 100 ms apart, giving the server time to start listening. Any
        // failure after that propagates.
        for (int i = 0, served = 0; served < 2; i++) // the second request reuses the kept-alive connection
        {
            try
            {
                var request = WebRequest.Create("http://127.6.13.1:13613/");
                request.Timeout = 5000;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var body = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("application/x-javascript", response.ContentType);
                    Assert.Equal("window._wifree_version = '" + version + "';", body.ReadToEnd());
                    served++;
                }
            }
            catch (WebException) when (served == 0 && i < 50) { Thread.Sleep(100); }
        }
    }

    [Fact]
    public void CoreIsEmbeddedInTheExe()
    {
        // Loads the resource bytes as an assembly, which must be named Core and contain
        // CoreOp.Core.
        var core = Assembly.Load(VisService.Properties.Resources.Core);
        Assert.Equal("Core", core.GetName().Name);
        Assert.NotNull(core.GetType("CoreOp.Core"));
    }

    [Fact]
    public void ServiceStartsUnderMonoService()
    {
        // A fresh temp directory holds the service lock file and the event log files.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + dir + "/lock -d:" + bin + " VisService.exe") { UseShellExecute = false };
        // Directs Mono's event log to local files under dir, which the loop below scans for the
        // service's "start monitoring" entry.
        start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir;
        Directory.CreateDirectory(dir);
        var service = Process.Start(start);

        var logged = false;
        for (var i = 0; i < 100 && !logged; i++, Thread.Sleep(100))
            logged = Directory.Exists(dir + "/Application") &&
                Directory.GetFiles(dir + "/Application", "*.log").Any(f => File.ReadAllText(f).Contains("start monitoring"));

        // Kills the service before asserting, so it is stopped whether or not the entry appeared
        // within about 10 seconds.
        service.Kill();
        Assert.True(logged);
    }
}
