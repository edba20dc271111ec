/*
 * Gathers the IPv4 addresses of the machine's non-loopback adapters and hands the whole set to a
 * Core instance, created with Change as its callback. The set is rebuilt when Windows reports an
 * address change and when a pipe client asks for a rescan. Change stores the new state, writes it
 * to the event log and forwards it to subscribed clients through ServiceImplementation.Changed.
 * The constructor also opens the named-pipe host, and a separate thread serves the assembly
 * version as a small JavaScript snippet over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.ServiceModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CoreOp;

namespace VisService
{
    public class InterfaceTrack
    {
        /// <summary>
        /// Last state received in Change; it is not read anywhere else in this class.
        /// </summary>
        bool state;

        Core Core;

        System.Windows.Forms.Timer timer;
        ServiceHost host;

        /// <summary>
        /// initLog runs first because Log needs the event source it registers, and the pipe host is
        /// opened before Init attaches the rescan handler; an exception from any step leaves the
        /// constructor.
        /// </summary>
        public InterfaceTrack()
        {
            initLog();
            initService();
            Init();
        }

        void Init()
        {
            // Core has to exist before CheckInterface, which calls Core.AddInterfaces.
            Core = new Core(Change);

            CheckInterface();

            // Each address change triggers a full rescan of all adapters rather than an update of
            // only the changed one.
            NetworkChange.NetworkAddressChanged += (s, e1) => CheckInterface();

            

            // RescanConnection raises scanDemand, so a pipe client's rescan request runs the same
            // full scan.
            ServiceImplementation.scanDemand += () =>
            {
                CheckInterface(); 
            };

            // The version server never returns from its loop, so it gets its own thread.
            new Thread(VersionHttpServer).Start();
        }

        public static void VersionHttpServer()
        {
            try
            {
                
                HttpListener listener = new HttpListener();
                
                listener.Prefixes.Add(@"http://127.6.13.1:13613/");
                listener.Start();

                var bytes = Encoding.UTF8.GetBytes("window._wifree_version = '" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "';");

                // Requests are handled one at a time, and any path under the prefix gets the same
                // body. An error in one request is ignored so the loop goes on; a failure to start
                // the listener ends the method.
                while (true)
                {
                    try
                    {
                        var context = listener.GetContext();
                        context.Response.ContentType = @"application/x-javascript";

                        context.Response.ContentLength64 = bytes.Length;
                        context.Response.StatusCode = 200;


                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.OutputStream.Flush();
                        context.Response.Close();
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// If enumeration throws, the method returns without calling Core, so Core keeps its
        /// previous set.
        /// </summary>
        void CheckInterface()
        {
            NetworkInterface[] adapters;

            try
            {
				adapters = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception e)
            {
                //could have a WMI Repository receiving error, wish you meet the bellow fix:
                //http://stackoverflow.com/questions/20808555/wmi-performance-issues-due-to-networkinterface-getallnetworkinterfaces

                return;
            }
            
            // Each entry is the four-byte form of one IPv4 address, in network order.
            List<byte[]> _ips = new List<byte[]>();

            foreach (NetworkInterface adapter in adapters)
            {
                // Adapters are not filtered by operational status, and an adapter with several
                // IPv4 addresses adds each of them.
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var ips = adapter.GetIPProperties();

                    foreach (var addr in ips.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            _ips.Add(addr.Address.GetAddressBytes());
                        }
                    }
                }
            }

            // Core always receives the complete current set, an empty array when nothing
            // qualifies.
            Core.AddInterfaces(_ips.ToArray());
        }

        void Change(byte[] ipChanged, bool _state)
        {
            state = _state;

            // The changed address appears as its bytes in decimal, separated by commas.
            Log("status switch to: " + (state ? "opened" : "closed") + " interface switch: {" + String.Join(", ", ipChanged) + "}");

            ServiceImplementation.Changed(_state, ipBytesFormatter.Format(ipChanged));
        }



        void initLog()
        {
            if (!EventLog.SourceExists("WiFreeMonitor"))
            {
                EventLog.CreateEventSource("WiFreeMonitor", "Application");
            }

            Log("start monitoring");
        }

        void initService()
        {
            // The endpoint address is this base pipe address plus the relative name "control".
            host = new ServiceHost(typeof(ServiceImplementation), new Uri("net.pipe://localhost/wifree/"));

            host.AddServiceEndpoint(typeof(IServiceNotify), new NetNamedPipeBinding(), "control");

            host.Open();
        }

        void Log(string toLog)
        {
            EventLog.WriteEntry("WiFreeMonitor", toLog, EventLogEntryType.Information);
        }

        public void Close()
        {
            // The host is closed first; Core is disposed only if Init got as far as creating it.
            host.Close();
            if(Core != null)
               Core.Dispose();
        }

        enum TrayCommand
        {
            Refresh = 0
        }
    }
}
