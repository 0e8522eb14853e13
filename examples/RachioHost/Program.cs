// The host's part (Crestron Home is not rebuilt): creates the Extension as the host does, applies the
// configuration given as key=value, prints what the extension publishes and raises, and forwards typed commands
// to the actions that the extension registered.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Rachio;

namespace RachioHost
{
    public class Host : IDisposable
    {
        public readonly DriverControllerCreationArgs Args = new DriverControllerCreationArgs();
        public readonly Extension Extension;

        public Host(Action<string> print)
        {
            // The extension is built from this host's Args and a fresh resources object, which is
            // the pair a host hands a driver it creates.
            Extension = new Extension(Args, new DriverImplementationResources());
            // The hooks are set only after the constructor has returned, so nothing the extension
            // reports while it is being built gets printed.
            Extension.onPublished = (key, value) => print($"{key} = {value}");
            Extension.onEvent = (name, item) => print($"event {name} {item}");
            Extension.onDefinitionChanged = () => print("definition changed");
        }

        /// <summary>Applies key=value settings; returns the field errors, "key: message" each.</summary>
        public List<string> configure(IEnumerable<string> settings)
        {
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            foreach (string setting in settings)
            {
                // Each setting must contain '='. The key is the text before the first '=' and the
                // value is everything after it, so "k=a=b" gives key k and value "a=b". A key
                // given twice keeps its last value.
                int split = setting.IndexOf('=');
                values[setting.Substring(0, split)] = new DriverEntityValue(setting.Substring(split + 1));
            }
            Crestron.DeviceDrivers.EntityModel.ConfigurationItemErrors errors = Extension.ConfigurationController.ApplyConfiguration(
                DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Apply", values);
            // A null result means no field errors and becomes an empty list.
            return errors?.Errors.Select(a => a.Key + ": " + a.Value).ToList() ?? new List<string>();
        }

        /// <summary>"action [item] [value]", e.g. "on 0", "off 0", "runTime 0 5", "standby on".</summary>
        public void command(string line)
        {
            // For example, "runTime 0 5" calls runTime with item 0 and value "5". "standby on" has
            // no numeric second word, so standby gets item 0 and value "on". A bare "on" gives
            // item 0 and a null value. Empty lines never get here, because Main filters them out.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool hasItem = words.Length > 1 && int.TryParse(words[1], out _);
            if (!Extension.Actions.TryGetValue(words[0], out Action<int, string> action)) throw new ArgumentException("unknown command: " + words[0]);
            action(hasItem ? int.Parse(words[1]) : 0, words.Skip(hasItem ? 2 : 1).FirstOrDefault());
        }

        public void Dispose()
        {
            Extension.Dispose();
        }

        public static void Main(string[] args)
        {
            using (Host host = new Host(Console.WriteLine))
            {
                foreach (string error in host.configure(args)) Console.WriteLine("error " + error);
                Console.WriteLine("commands: on N, off N, runTime N minutes, standby on|off, show, quit");
                string line;
                // The loop ends on "quit" or when input runs out and ReadLine returns null; the
                // using block then disposes the host.
                while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
                {
                    try
                    {
                        // The listing locks Properties, the same object publish locks, so a value
                        // published from another thread cannot change the dictionary partway
                        // through.
                        if (line == "show")
                            lock (host.Extension.Properties)
                                foreach (KeyValuePair<string, object> property in host.Extension.Properties.OrderBy(a => a.Key)) Console.WriteLine($"{property.Key} = {property.Value}");
                        else if (line != string.Empty) host.command(line);
                    }
                    catch (Exception e)
                    {
                        // Unknown commands and exceptions from an action are printed, and the loop
                        // carries on.
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }
    }
}
