/*
 * Entry point that sends Trace output to the event log and records unhandled exceptions. It also
 * loads an embedded assembly from resources. Under the service control manager it runs ServiceS;
 * when started interactively it constructs InterfaceTrack directly. ServiceS creates the tracker
 * in OnStart and closes it in OnStop.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;

namespace VisService
{
    static class Program
    {
        static void Main()
        {

            // This source is used only for Trace output and is separate from the source
            // InterfaceTrack writes to.
            string source = "WiFreeService[3]";
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "Application");
            }

            Trace.Listeners.Add(new EventLogTraceListener(source));
            Trace.WriteLine("start exe");

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                ErrorLog(e.ExceptionObject);
            };

            // The embedded bytes are loaded up front. The resolve handler returns a fresh load of
            // the same bytes for every failed lookup, whatever name was requested.
            AppDomain.CurrentDomain.Load(Properties.Resources.Core);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                return System.Reflection.Assembly.Load(Properties.Resources.Core);
            };

            // UserInteractive is false when the service control manager starts the process.
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new ServiceS());
            }
            else
            {
                // The constructor does all the setup, so no reference to the instance is kept.
                new InterfaceTrack();  
            }
        }

        static void ErrorLog(object exO)
        {
            var e = exO as Exception;
            // Exception objects that are not Exception instances are dropped without logging.
            if (e == null) return;

            Trace.TraceError("gloval service error. " + e.ToString());

            // Each call overwrites the file, so it holds only the latest error.
            File.WriteAllText(@"c:\WiFreeError.txt", e.ToString());
        }
    }

    public class ServiceS : ServiceBase
    {
        InterfaceTrack intCheck;

        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("start service OnStartPoint");

            base.OnStart(args);

            try
            {
                Trace.WriteLine("start the interface check");

                intCheck = new InterfaceTrack();
            }
            catch (Exception e)
            {
                Trace.TraceError("filed to create interface check instance. the error:\n" + e.ToString());
                // A failed construction stops the service, so it does not keep running without a
                // tracker.
                this.Stop();
            }
        }

        protected override void OnStop()
        {
            // intCheck stays null when construction failed in OnStart.
            if (intCheck != null)
                intCheck.Close();

            base.OnStop();
        }
    }
}
