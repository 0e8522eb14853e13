/*
 * Adapts a Rachio irrigation controller to the host extension as a list of 16 relay entries, one
 * per zone. The constructor configures the relay list and its UI and registers attributes.
 * ApplyConfigurationItems then calls rachioConnect, which builds a SOLNOTECRachio, links it and
 * maps its zones onto list slots. Zone updates, standby changes and run-time changes flow back
 * through callbacks into the list. The Rachio link is rebuilt only when the settings that form
 * rachioKey change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Rachio
{
    /// <summary>
    /// rachioKey holds the settings fingerprint of the current link; it stays empty until a link
    /// succeeds.
    /// </summary>
    public class Extension : CPLLCSDKExtension
    {
        private CPLLCSDKDeviceListRelays rachioList;
        private SOLNOTECRachio Rachio;
        private string rachioKey = string.Empty;

        /// <summary>
        /// buildDevice and buildSettings are static because they run inside the base constructor
        /// call, before this instance exists.
        /// </summary>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources) : 
            base(args, resources, buildDevice(), buildSettings(), "SOLNOTEC-SDK.Rachio")
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}: isTesting: {1}", "SOLNOTEC-SDK.Rachio", isTesting));
                // Sixteen slots, indexed 0 to 15, matching Rachio zones 1 to 16.
                rachioList = new CPLLCSDKDeviceListRelays(this, Device, SOLNOTECRelays.coverType, 16, null);
                rachioList.onConsole = toConsole;
                rachioList.onException = onException;
                // These callbacks are set before establishAttributes and Link, so the list can
                // call back during setup.
                rachioList.addAttributes = rachioAttributes;
                rachioList.IconNoneOn = "idle";
                rachioList.hasStandby = true;
                rachioList.onStandby = rachioSetStandby;
                rachioList.onRunTime = rachioSetRunTime;
                CPLLCSDKExtensionUIListRelays ui = rachioList.List;
                ui.fromDevice = true;
                ui.hasCycle = false;
                ui.hasAll   = false;
                ui.hasTimer = true;
                // The timer picker allows up to 120 with a default of 3. rachioSetRunTime
                // multiplies the value it receives by 60.
                ui.TimerMax = 120;
                ui.TimerDefault = 3;
                ui.CommandOn  = SOLNOTECRelays.commandOn;
                ui.CommandOff = SOLNOTECRelays.commandOff;
                ui.StateOn    = "running";
                ui.StateOff   = "idle";
                ui.EventOn    = "waterOn";
                ui.EventOff   = "waterOff";
                ui.TileOn     = "rachio";
                // This override is registered as the apply callback, so configuration changes come
                // back through this class's ApplyConfigurationItems.
                rachioList.establishAttributes(ApplyConfigurationItems);
                rachioList.establishProperties();
                rachioList.Link();
            } 
            catch (Exception e) 
            {
                onException("Extension", e);
            }
        }

        /// <summary>
        /// The Rachio link is disposed before the list that its callbacks update, and the base
        /// last.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");
            Rachio?.Dispose();
            rachioList?.Dispose();
            base.Dispose();
        }

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format("{0}: debuggingChanged[{1}]", "SOLNOTEC-SDK.Rachio", on));
            // Turning debugging off gives Rachio a null console, which silences its output.
            Rachio?.setConsole(on ? toConsole : null);
        }

        private static SOLNOTECBaseDevice buildDevice()
        {
            return new SOLNOTECBaseDevice
            {
                Name = "SOLNOTEC-SDK.Rachio",
                URL = "manual"
            };
        }

        private static CPLLCSDKDeviceSettings buildSettings()
        {
            return new CPLLCSDKDeviceSettings
            {
                isExtension         = true,
                licenseKey          = "2G1E9CBVKENGKTE",
                isDevice            = true,
                hasActions          = true,
                hasEvents           = true,
                ui                  = "rachio-16",
                coverType           = SOLNOTECRelays.coverType,
                uiTitle             = "SOLNOTEC-SDK.Rachio",
                iconClose           = "rachio",
                promptScreen        = true,
                promptPin           = true,
                promptTileOnly      = true,
                promptClick         = false,
                promptFields        = false,
                promptAuto          = false,
                promptFeedback      = false,
                promptPolling       = false,
                promptIcons         = false,
                defClick            = false,
                defFeedback         = false,
                defHome             = false,
                defRoom             = true,
                defTileOnly         = false
            };
        }

        /// <summary>
        /// Called by the relay list through addAttributes. The keys "username" and "password" hold
        /// the serial number and the webhook host. The webhook port defaults to 9980 within 1 to
        /// 65535.
        /// </summary>
        private void rachioAttributes()
        {
            onConsole?.Invoke("rachioAttributes");
            Frameworks.addString("rachioKey", "Rachio API Key", "The API key for api.rachio.com", string.Empty, true, false);
            Frameworks.addString("username", "Rachio Serial Number", "The serial number of the Rachio controller", string.Empty, true, false);
            Frameworks.addString("password", "Rachio Webhook Host", "The host name or IP address at which the Rachio cloud reaches this processor; empty polls instead", string.Empty, false, false);
            Frameworks.addNumber("webhookPort","Rachio Webhook Port", "The webhook callback port", 9980, 1, 65535, false, false);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}: ApplyConfigurationItems: action[{1}] step[{2}]", "SOLNOTEC-SDK.Rachio", action, stepId));
                if (stepId == DataDrivenConfigurationController.ApplyConfigurationAction.Stop.ToString()) return null;
                // The base step handles license changes and may add errors to eDict.
                base.ApplyConfigurationItems(action, stepId, values);
                // eDict is checked twice: rachioConnect can add link errors, and list setup must
                // not run after a failed link.
                if (eDict.Count == 0) rachioConnect();
                if (eDict.Count == 0)
                {   
                    rachioList.RetrieveAttributes();
                    rachioList.establishActions();
                    rachioList.establishEvents();
                    rachioList.handleInitialization();
                    rachioList.setStandby(Rachio?.isStandby ?? false);
                    RaiseDefinitionChangedEvent();
                    // onEnd(false) runs only on a clean apply, after the definition-changed event
                    // has been raised.
                    onEnd(false);
                    onConsole?.Invoke("ApplyConfigurationItems: Done");
                }
            }
            catch (Exception e) 
            {
                onException("ApplyConfigurationItems", e);
            }
            // This is reached even after an exception, so the caller still gets the collected
            // errors.
            return handleApplyConfigurationItemsReturn();
        }

        private void rachioConnect()
        {
            onConsole?.Invoke("rachioConnect");
            bool hostError          = false;
            bool credentialError    = false;
            // Null settings become empty strings and whitespace is trimmed, so " key " and "key"
            // give the same link fingerprint.
            string apiKey           = (Frameworks.getString("rachioKey") ?? string.Empty).Trim();
            string username         = (Frameworks.getString("username") ?? string.Empty).Trim();
            string password         = (Frameworks.getString("password") ?? string.Empty).Trim();
            int port                = (int)Frameworks.getLong("webhookPort");
            // An out-of-range port falls back to the default; a stored 0 gives 9980.
            if (port < 1 || port > 65535) port = 9980;
            // The fingerprint joins username, password, port and API key. With username "S1",
            // password "" and port 9980 it becomes "S1: 9980:" followed by the key.
            string key              = string.Format("{1}:{2} {3}:{0}", apiKey, username, password, port);
            // Relinking is skipped only when the settings are unchanged and the current link is
            // still up, so a dropped link is rebuilt even with the same settings.
            if (key == rachioKey && Rachio != null && Rachio.isLinked) return;
            Rachio?.Dispose();
            Rachio = new SOLNOTECRachio();
            Rachio.onConsole    = isTesting ? toConsole : null;
            Rachio.onException  = onException;
            // These lambdas write local flags that are read after Link returns. Both error
            // callbacks set both flags; a missing device sets only hostError.
            Rachio.onError      = _ => { hostError = true; credentialError = true; };
            Rachio.onInvalidLogin = () => { hostError = true; credentialError = true; };
            Rachio.onDeviceNotFound = () => hostError = true;
            Rachio.onUpdate     = rachioUpdateCallback;
            Rachio.onStatus     = () =>
            {
                onConsole?.Invoke(string.Format("{0}: rachioStatusCallback[{1}]", "SOLNOTEC-SDK.Rachio", Rachio?.isStandby));
                rachioList.setStandby(Rachio?.isStandby ?? false);
            };
            // On failure rachioKey is not updated, so the next apply tries to link again.
            // hostError is reported against the API key field and credentialError against
            // username.
            if (!Rachio.Link(apiKey, username, password, port))
            {
                if (hostError && !eDict.ContainsKey("rachioKey")) eDict.Add("rachioKey", "Invalid Rachio API key");
                if (credentialError && !eDict.ContainsKey("username")) eDict.Add("username", "Invalid username or password");
                if (!hostError && !credentialError) onConsole?.Invoke("Rachio failed to link");
                return;
            }
            Dictionary<int,RachioZone> zones = Rachio.Zones;
            // Zone numbers are 1-based and slots 0-based. With zones {1, 3} only slots 0 and 2 get
            // a zone; the rest get null. A disabled zone keeps its relay but gets a null name.
            for (int e=0; e<16; e++)
            {
                zones.TryGetValue(e+1,out RachioZone zone);
                rachioList.setRelay(e,zone);
                rachioList.setDeviceName(e,zone == null || !zone.Enabled ? null : zone.Name);
            }
            // The fingerprint is stored only after a successful link and zone mapping.
            rachioKey = key;
            onConsole?.Invoke($"SOLNOTEC-SDK.Rachio: Rachio:{Rachio}, zones:{zones.Count}, usesWebhooks:{Rachio.usesWebhooks} webhook:{Rachio.WebhookUrl}");
        }

        private void rachioUpdateCallback(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format("{0}: rachioUpdateCallback[{1}]", "SOLNOTEC-SDK.Rachio", device));
            // Updates that are not zones, or whose zone number falls outside 1 to 16, are ignored.
            if (!(device is RachioZone zone)) return;
            if (zone.Number < 1 || zone.Number > 16) return;
            // Names are refreshed and the definition raised again only when setDeviceName returns
            // true. The list state is updated in every case.
            if (rachioList.setDeviceName(zone.Number-1, zone.Enabled ? zone.Name : null))
            {
                rachioList.refreshNames();
                RaiseDefinitionChangedEvent();
            }
            rachioList.update();
        }

        private void rachioSetStandby(bool on)
        {
            onConsole?.Invoke(string.Format("{0}: rachioSetStandby[{1}]", "SOLNOTEC-SDK.Rachio", on));
            if (Rachio == null) return;
            Rachio.setStandby(on);
            // The list shows the standby state read back from Rachio, not the requested value.
            rachioList.setStandby(Rachio.isStandby);
        }

        /// <summary>
        /// number is a 0-based slot, so slot 0 is zone 1. A value of 0 or less gives
        /// RachioZone.maxSeconds; otherwise value × 60, capped, so 3 becomes 180.
        /// </summary>
        private void rachioSetRunTime(int number, long seconds)
        {
            onConsole?.Invoke(string.Format("{0}: rachioSetRunTime[{1}, {2}]", "SOLNOTEC-SDK.Rachio", number, seconds));
            if (Rachio == null || !Rachio.Zones.TryGetValue(number+1, out RachioZone zone)) return;
            zone.RunSeconds = seconds <= 0 ? RachioZone.maxSeconds : (int)Math.Min(seconds * 60, RachioZone.maxSeconds);
        }

        public override void onInitialize()
        {
            onConsole?.Invoke("onInitialize");
            // Initial and routine UI refreshes are both handed to the relay list.
            rachioList.updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("onUpdate");
            rachioList.updateUI();
        }
    }
}
