/*
 * Holds the host-facing side of a driver extension and the parts its lists and fields are built
 * from. Fields are declared through Frameworks, which adds each one both to the host's definition
 * and to the shared Attributes dictionary. ApplyConfigurationItems later gives every attribute its
 * incoming value and turns whatever eDict collected into field errors. publish stores values in
 * Properties, drops unchanged ones and reports each real change through onPublished. Actions and
 * events are kept by name for the host to call, and the button list classes keep parallel name and
 * state arrays that the device lists publish.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attribute;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The extension that the device lists publish through.
    /// </summary>
    public interface ICPLLCOwner
    {
        Frameworks Frameworks { get; }
        CPLLCSDKDeviceSettings Settings { get; }
        void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void publish(string key, object value);
        void addAction(string name, Action<int, string> action);
        void addEvent(string name);
        void raiseEvent(string name, int item);
    }

    /// <summary>
    /// The extension as the host sees it: the installer's configuration through ConfigurationController (field
    /// errors returned), the published Properties (onPublished tells each change), the Actions that the host calls
    /// with an item and a value, the Events it raises (onEvent) and its definition changes (onDefinitionChanged).
    /// </summary>
    public abstract class CPLLCSDKExtensionBase : ICPLLCOwner, IDisposable
    {
        public Action<string> onConsole;
        public Action<string, object> onPublished;
        public Action<string, int> onEvent;
        public Action onDefinitionChanged;
        /// <summary>
        /// Also serves as the lock for publish; anyone reading it from another thread should lock
        /// it too.
        /// </summary>
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
        /// <summary>
        /// Registering an existing name replaces the earlier handler.
        /// </summary>
        public readonly Dictionary<string, Action<int, string>> Actions = new Dictionary<string, Action<int, string>>();
        public readonly List<string> Events = new List<string>();
        protected CPLLCSDKExtensionBase Entity;
        protected CPLLCSDKExtensionBase Base;
        protected string _module = string.Empty;
        protected string _licenseKey = string.Empty;
        protected bool isTesting;
        protected bool isLicensed;
        /// <summary>
        /// Collects the errors of a single apply. It is cleared at the start of each one and turned
        /// into the result by handleApplyConfigurationItemsReturn.
        /// </summary>
        protected readonly Dictionary<string, string> eDict = new Dictionary<string, string>();

        protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string name)
        {
            _module = name;
            Frameworks = new Frameworks(args);
        }

        public Frameworks Frameworks { get; }

        public SOLNOTECBaseDevice Device { get; protected set; }

        public CPLLCSDKDeviceSettings Settings { get; protected set; }

        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>
        /// This is the same dictionary Frameworks fills, so fields declared there are the ones
        /// applied here.
        /// </summary>
        protected Dictionary<string, CPLLCSDKAttribute> Attributes => Frameworks.Attributes;

        public abstract void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);

        public void toConsole(string message)
        {
            onConsole?.Invoke(message);
        }

        public void onException(string where, Exception e)
        {
            onConsole?.Invoke($"{where}: {e.Message}");
            // The exception goes to the console hook and to ErrorLog, prefixed with the module
            // name.
            ErrorLog.Exception(_module + ": " + where, e);
        }

        public void publish(string key, object value)
        {
            lock (Properties)
            {
                // Object.Equals compares boxed values by value, so publishing true twice for
                // "online" stores and reports only the first. A null repeated after null is
                // dropped too.
                if (Properties.TryGetValue(key, out object old) && Equals(old, value)) return;
                Properties[key] = value;
            }
            // The hook is called after the lock is released, so a slow handler does not hold up
            // other publishers.
            onPublished?.Invoke(key, value);
        }

        public void addAction(string name, Action<int, string> action)
        {
            Actions[name] = action;
        }

        public void addEvent(string name)
        {
            // A name added twice is kept once.
            if (!Events.Contains(name)) Events.Add(name);
        }

        public void raiseEvent(string name, int item)
        {
            onEvent?.Invoke(name, item);
        }

        protected void removePropertiesUI()
        {
            publish("propertiesUI", false);
        }

        protected virtual void onIsLicensed()
        {
            publish("license", "licensed");
        }

        protected virtual void onLicenseExpired()
        {
            publish("license", "expired");
        }

        protected virtual void licenseStateChanged(bool licensed)
        {
            // Both directions of the license change lead only to onUpdate; the licensed flag is
            // not used here.
            onUpdate();
        }

        /// <summary>Setup has ended: the extension is online, unless it was reset.</summary>
        public virtual void onEnd(bool reset)
        {
            // For example, onEnd(true) publishes online as false.
            publish("online", !reset);
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            eDict.Clear();
            foreach (KeyValuePair<string, CPLLCSDKAttribute> attribute in Attributes)
                attribute.Value.apply(values != null && values.TryGetValue(attribute.Key, out DriverEntityValue? value) ? value : null);
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Returning null signals no errors; any entry in eDict becomes a
            // ConfigurationItemErrors.
            return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
        }

        /// <summary>Tells the host that the definition changed; its view is then initialized anew.</summary>
        protected void RaiseDefinitionChangedEvent()
        {
            onDefinitionChanged?.Invoke();
            // The host is notified first, and then onInitialize runs; it is empty unless a
            // subclass overrides it.
            onInitialize();
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void Dispose()
        {
            // Going through publish means onPublished still reports this last change if the hook
            // is set.
            publish("online", false);
        }
    }

    /// <summary>
    /// The configuration fields: each one an item of the definition that the host shows, and an attribute.
    /// </summary>
    public class Frameworks
    {
        public Action<string> onConsole;
        public readonly Dictionary<string, CPLLCSDKAttribute> Attributes = new Dictionary<string, CPLLCSDKAttribute>();

        public Frameworks(DriverControllerCreationArgs args) { Args = args; }

        public DriverControllerCreationArgs Args { get; }

        public DataDrivenConfigurationController ConfigurationController { get; set; }

        public void addString(string key, string label, string description, string defaultValue, bool required, bool readOnly)
        {
            add(new DriverConfigurationItem { Id = key, Label = label, Description = description, DefaultValue = new DriverEntityValue(defaultValue), Required = required, ReadOnly = readOnly });
        }

        public void addNumber(string key, string label, string description, long defaultValue, long min, long max, bool required, bool readOnly)
        {
            add(new DriverConfigurationItem { Id = key, Label = label, Description = description, DefaultValue = new DriverEntityValue(defaultValue), IsNumber = true, Min = min, Max = max, Required = required, ReadOnly = readOnly });
        }

        private void add(DriverConfigurationItem item)
        {
            onConsole?.Invoke("Frameworks.add: " + item.Id);
            // A key added twice appears twice in the definition, while Attributes keeps only the
            // later attribute.
            Args.Definition.Items.Add(item);
            Attributes[item.Id] = new CPLLCSDKAttribute(item);
        }

        public string getString(string key)
        {
            // Gives null for an undeclared key or an attribute whose Value is null.
            return Attributes.TryGetValue(key, out CPLLCSDKAttribute attribute) ? attribute.Value?.ToString() : null;
        }

        public long getLong(string key)
        {
            // Any text that does not parse falls back to 0, as do missing keys: "12" gives 12,
            // while "abc" or a missing key gives 0.
            return long.TryParse(getString(key), out long value) ? value : 0;
        }
    }

    /// <summary>
    /// What the driver tells the host about itself; the presentation settings are carried as data.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isTesting;
        public bool hasUi;
        public string licenseKey;
        public string coverType;
        public bool isExtension;
        public bool isDevice;
        public bool hasActions;
        public bool hasEvents;
        public string ui;
        public string uiTitle;
        public string iconClose;
        public bool promptScreen;
        public bool promptPin;
        public bool promptTileOnly;
        public bool promptClick;
        public bool promptFields;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptPolling;
        public bool promptIcons;
        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;
    }

    /// <summary>
    /// How the host presents a relays list.
    /// </summary>
    public class CPLLCSDKExtensionUIListRelays
    {
        public string coverType;
        public bool fromDevice;
        public bool hasCycle;
        public bool hasAll;
        public bool hasTimer;
        public int TimerMax;
        public int TimerDefault;
        public string CommandOn;
        public string CommandOff;
        public string StateOn;
        public string StateOff;
        public string EventOn;
        public string EventOff;
        public string TileOn;
    }

    /// <summary>
    /// A list of buttons named "item 1" to "item number"; a plain button keeps no state.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(string item, int number)
        {
            Names = new string[number];
            States = new bool[number];
            // Names start at 1, so item "Zone" with number 3 gives "Zone 1", "Zone 2" and "Zone
            // 3", all with false states. Number 0 gives empty arrays.
            for (int i = 0; i < number; i++) Names[i] = item + " " + (i + 1);
        }

        public string[] Names { get; }

        public bool[] States { get; }

        /// <summary>
        /// A plain list never changes its states, so every button is published as false.
        /// </summary>
        public virtual void press(int index)
        {
        }
    }

    /// <summary>
    /// A button list of at most max buttons in which, while the mode is "interlock", the pressed button is the
    /// one selected and the others clear. Any other mode switches the interlock off and clears the selection.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public const string cInterlock = "interlock";
        private bool interlock = true;

        /// <summary>
        /// The count is capped: number 8 with max 4 builds four buttons.
        /// </summary>
        public CPLLCSDKExtensionUIListInterlock(SOLNOTECListButtonsDevice device, string coverType, int max, string item, int number)
            : base(item, Math.Min(number, max))
        {
        }

        /// <summary>
        /// Gives the name of the first selected button, or null when none is selected.
        /// </summary>
        public string Current => Array.IndexOf(States, true) is int selected && selected >= 0 ? Names[selected] : null;

        public void setMode(string mode)
        {
            interlock = mode == cInterlock;
            // Leaving interlock clears the selection, and returning to it does not bring the old
            // selection back.
            if (!interlock) Array.Clear(States, 0, States.Length);
        }

        public override void press(int index)
        {
            if (!interlock) return;
            // Exactly one state ends up true. An out-of-range index would clear them all, but
            // CPLLCSDKDeviceButtonList rejects such indexes before calling this.
            for (int i = 0; i < States.Length; i++) States[i] = i == index;
        }
    }
}
