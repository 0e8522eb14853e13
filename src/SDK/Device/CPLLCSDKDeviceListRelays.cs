using System;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list of relays published through its owner: for item i "item{i}.name", "item{i}.state" (StateOn /
    /// StateOff) and, with a timer, "item{i}.runTime" (minutes); "standby" with hasStandby; "icon" (TileOn while
    /// an item is on, else IconNoneOn); "ui", the presentation. The host's actions: CommandOn / CommandOff (item),
    /// "runTime" (item, minutes) and "standby" ("on" / "off"). EventOn / EventOff are raised as an item turns on / off.
    /// </summary>
    public class CPLLCSDKDeviceListRelays : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action addAttributes;
        public Action<bool> onStandby;
        public Action<int, long> onRunTime;
        public string IconNoneOn = string.Empty;
        public bool hasStandby;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECBaseDevice device;
        private readonly SOLNOTECRelayDevice[] relays;
        private readonly string[] names;
        private readonly bool[] states;
        private readonly long[] runTimes;
        private readonly object sync = new object();
        private bool standby;

        public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string coverType, int number, SOLNOTECRelayDevice[] relays)
        {
            this.owner = owner;
            this.device = device;
            List = new CPLLCSDKExtensionUIListRelays { coverType = coverType };
            this.relays = new SOLNOTECRelayDevice[number];
            relays?.CopyTo(this.relays, 0);
            names = new string[number];
            states = new bool[number];
            runTimes = new long[number];
        }

        public CPLLCSDKExtensionUIListRelays List { get; }

        /// <summary>The licence key field, the driver's own fields, then the configuration built from them.</summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceListRelays.establishAttributes: {device.Name}");
            owner.Frameworks.addString("licenseKey", "License Key", "The license key for this driver", string.Empty, false, false);
            addAttributes?.Invoke();
            owner.establishConfiguration(func);
        }

        /// <summary>Every item starts with the default run time; all properties are published.</summary>
        public void establishProperties()
        {
            for (int i = 0; i < runTimes.Length; i++) runTimes[i] = List.TimerDefault;
            updateUIInitialize();
        }

        /// <summary>Hands the list's presentation to the host.</summary>
        public void Link()
        {
            owner.publish("ui", List);
        }

        /// <summary>Takes each relay's state as it is now, raising no event.</summary>
        public void RetrieveAttributes()
        {
            lock (sync)
                for (int i = 0; i < relays.Length; i++) states[i] = relays[i]?.isOn ?? false;
        }

        public void establishActions()
        {
            owner.addAction(List.CommandOn, (i, _) => relay(i)?.setClose());
            owner.addAction(List.CommandOff, (i, _) => relay(i)?.setOpen());
            if (List.hasTimer) owner.addAction("runTime", (i, minutes) => setRunTime(i, long.Parse(minutes)));
            if (hasStandby) owner.addAction("standby", (_, value) => onStandby?.Invoke(value == "on"));
        }

        public void establishEvents()
        {
            owner.addEvent(List.EventOn);
            owner.addEvent(List.EventOff);
        }

        /// <summary>Hands each relay its run time and publishes all.</summary>
        public void handleInitialization()
        {
            for (int i = 0; i < relays.Length; i++)
                if (relays[i] != null) onRunTime?.Invoke(i, runTimes[i]);
            updateUIInitialize();
        }

        public void setStandby(bool on)
        {
            standby = on;
            if (hasStandby) owner.publish("standby", on);
        }

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            relays[index] = relay;
        }

        /// <summary>A null name clears the item; returns whether the name changed.</summary>
        public bool setDeviceName(int index, string name)
        {
            bool changed = names[index] != name;
            names[index] = name;
            return changed;
        }

        public void refreshNames()
        {
            for (int i = 0; i < names.Length; i++) owner.publish($"item{i}.name", names[i] ?? string.Empty);
        }

        /// <summary>Publishes the items whose relay turned on or off, and raises EventOn / EventOff for them.</summary>
        public void update()
        {
            lock (sync)
            {
                for (int i = 0; i < relays.Length; i++)
                {
                    bool on = relays[i]?.isOn ?? false;
                    if (on == states[i]) continue;
                    states[i] = on;
                    owner.publish($"item{i}.state", on ? List.StateOn : List.StateOff);
                    owner.raiseEvent(on ? List.EventOn : List.EventOff, i);
                }
                owner.publish("icon", icon);
            }
        }

        public void updateUIInitialize()
        {
            refreshNames();
            if (List.hasTimer)
                for (int i = 0; i < runTimes.Length; i++) owner.publish($"item{i}.runTime", runTimes[i]);
            updateUI();
        }

        public void updateUI()
        {
            lock (sync)
            {
                for (int i = 0; i < states.Length; i++) owner.publish($"item{i}.state", states[i] ? List.StateOn : List.StateOff);
                owner.publish("icon", icon);
            }
            setStandby(standby);
        }

        private string icon => states.Any(a => a) ? List.TileOn : IconNoneOn;

        private SOLNOTECRelayDevice relay(int index)
        {
            return index >= 0 && index < relays.Length ? relays[index] : null;
        }

        /// <summary>Minutes, at most TimerMax.</summary>
        private void setRunTime(int index, long minutes)
        {
            if (index < 0 || index >= runTimes.Length) return;
            runTimes[index] = Math.Min(minutes, List.TimerMax);
            onRunTime?.Invoke(index, runTimes[index]);
            owner.publish($"item{index}.runTime", runTimes[index]);
        }

        public void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKDeviceListRelays.Dispose");
            onStandby = null;
            onRunTime = null;
            Array.Clear(relays, 0, relays.Length);
        }
    }
}
