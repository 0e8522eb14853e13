/*
 * Hands log messages to one background queue, polls a flag file and reports when it appears or
 * goes, and offers small helpers: a testing check on a development flag file, configuration
 * defaults taken from a fill-ins file, and relay constants. The logger and the flag watcher each
 * keep their worker, a queue or a timer, in a field that Start sets and Stop or Dispose clears.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.License;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands logged messages to displayMessage in order, on one thread, while started.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;
        /// <summary>
        /// Null while stopped, and Log then drops messages without error.
        /// </summary>
        private PCQueue<string> queue;

        public void Start()
        {
            // A second Start keeps the running queue instead of creating another one.
            if (queue != null) return;
            PCQueue<string> started = new PCQueue<string>("SOLNOTECLogger", ThreadPriority.BelowNormal, 1000);
            started.onDequeued = message => displayMessage?.Invoke(message);
            // The handler is attached before the queue is stored, so Log never reaches a queue
            // that has no onDequeued.
            queue = started;
        }

        public void Stop()
        {
            PCQueue<string> stopped = queue;
            // The field is cleared before disposal, so Log calls made after this line find null
            // and drop their message.
            queue = null;
            stopped?.Dispose();
        }

        public void Log(string message)
        {
            queue?.TryEnqueue(message);
        }
    }

    /// <summary>
    /// A flag file "company.name.flag" in the debug folder; onChanged tells when it appears or goes, while started.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;
        private readonly string path;
        private SOLNOTECTimer timer;
        private bool set;

        public SOLNOTECFileFlag(string company, string name)
        {
            path = Path.Combine(SOLNOTECLicensePaths.cDebug, company + "." + name + ".flag");
        }

        public bool isSet => set;

        public void Start()
        {
            // Restarting disposes the previous timer, so only one poll runs.
            timer?.Dispose();
            // Checks once a second, starting at once; since set starts false, an existing file is
            // reported on the first check.
            timer = new SOLNOTECTimer(check, 1, true, true);
        }

        private void check()
        {
            bool now = File.Exists(path);
            if (now == set) return;
            // set is updated before the callback, so a handler that throws does not cause the same
            // change to be reported again.
            set = now;
            try
            {
                onChanged?.Invoke(now);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag", e);
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    public static class CPLLCIO
    {
        /// <summary>The testing flag: the development flag file in the SOLNOTEC folder.</summary>
        public static bool isTesting() => File.Exists(Path.Combine(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment));

        /// <summary>Gives each definition item the value that the program's fill-ins file holds for it.</summary>
        public static void fillIn(List<DriverConfigurationItem> items)
        {
            FillIns fillIns = new FillIns(Assembly.GetExecutingAssembly());
            foreach (DriverConfigurationItem item in items)
            {
                string value = fillIns.getParameter(item.Id, null);
                // Items with no entry in the fill-ins file keep their existing default.
                if (value != null) item.DefaultValue = new DriverEntityValue(value);
            }
        }
    }

    public static class SOLNOTECRelays
    {
        public const string coverType = "relay";
        public const string commandOn = "on";
        public const string commandOff = "off";
    }
}
