/*
 * Hosts a driver extension: it wires the device, settings and logging, licenses the driver,
 * watches two flag files that switch debugging on and off, and applies configuration. The
 * constructor calls establishLicense before establishDebugging, and both read Settings, so
 * Settings must be assigned first. Debug state lives in isTesting, which is mirrored into
 * Settings.isTesting and gates the Logger. Configuration errors collect in eDict; license handling
 * in ApplyConfigurationItems runs only while eDict is empty. Subclasses react through the
 * debuggingChanged hook and by overriding ApplyConfigurationItems and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Attribute;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using SOLNOTEC.License;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        private LicenseKey licenseKeyObj;
        private bool isLicensed_;
        private SOLNOTECLogger Logger = new SOLNOTECLogger();
        private bool isLicenseManager_;
        private SOLNOTECFileFlag debugFlag;
        private SOLNOTECFileFlag engineeringFlag;
        private bool showMisc = false;
        private string _classname = "SOLNOTEC-SDK.Host";

        /// <summary>
        /// Any exception thrown in this body goes to onException instead of escaping, so the object
        /// can exist with the license or debug flags unset; Dispose uses null-conditional calls for
        /// that reason.
        /// </summary>
        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module) : 
        base(args, resources, "CPLLCSDKExtension")
        {
            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;
                // Console output goes to the Logger, which shows messages only once Logger.Start
                // has run and displayMessage is set.
                onConsole = message => Logger.Log(message);
                isTesting = CPLLCIO.isTesting();
                Settings.isTesting = isTesting;
                // When the settings declare no UI, the UI properties are removed before any
                // licensing or configuration step sees them.
                if (!Settings.hasUi) removePropertiesUI();
                if (isTesting)
                {
                    Logger.Start();
                    Logger.displayMessage = message => CrestronConsole.PrintLine(_module+": "+message);
                }
                onConsole?.Invoke($"CPLLCSDKExtension: isTesting:{isTesting}");
                // Licensing runs first because it reads Settings.licenseKey; debugging setup then
                // records the starting isTesting value into showMisc.
                establishLicense();
                establishDebugging();
            } 
            catch (Exception e) 
            {
                onException("CPLLCSDKExtension",e);
            }
        }

        internal LicenseKey GetLicense()
        {
            return licenseKeyObj;
        }

        internal void SetLicense(LicenseKey value)
        {
            licenseKeyObj = value;
        }

        internal SOLNOTECLogger GetLogger()
        {
            return Logger;
        }

        internal void SetLogger(SOLNOTECLogger value)
        {
            Logger = value;
        }

        /// <summary>
        /// True only when the executing assembly is named "SOLNOTEC-License"; that assembly never
        /// creates a LicenseKey.
        /// </summary>
        public bool isLicenseManager
        {
            get
            {
                return isLicenseManager_;
            }
        }

        private void setIsLicenseManager_(bool value)
        {
            isLicenseManager_ = value;
        }

        private SOLNOTECFileFlag getDebugFlag()
        {
            return debugFlag;
        }

        private void setDebugFlag(SOLNOTECFileFlag value)
        {
            debugFlag = value;
        }

        private SOLNOTECFileFlag getEngFlag()
        {
            return engineeringFlag;
        }

        private void setEngFlag(SOLNOTECFileFlag value)
        {
            engineeringFlag = value;
        }

        private bool getShowMisc()
        {
            return showMisc;
        }

        private void setShowMisc(bool value)
        {
            showMisc = value;
        }

        private string get_classname()
        {
            return _classname;
        }

        private void set_classname(string value)
        {
            _classname = value;
        }

        /// <summary>
        /// Releases the license and both flag watchers before stopping the logger, so messages
        /// written during disposal can still be logged; base.Dispose runs last.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKExtension.Dispose");
            GetLicense()?.Dispose();
            getDebugFlag()?.Dispose();
            getEngFlag()?.Dispose();
            GetLogger()?.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Debug state has three sources: isTesting at startup (kept in showMisc) and two file
        /// flags. One flag is named after the executing assembly and one has a fixed name; both
        /// share the same callbacks.
        /// </summary>
        protected void establishDebugging()
        {
            string nsname = Assembly.GetExecutingAssembly().GetName().Name;
            setShowMisc(isTesting);
            // The class name shown in console lines is the driver version string; an empty result
            // falls back to the fixed module name.
            set_classname(SOLNOTECLicenseFiles.driverVersion(Assembly.GetExecutingAssembly()));
            if (get_classname() == "") set_classname("SOLNOTEC-SDK.Host");
            onConsole?.Invoke("CPLLCSDKExtension.establishDebugging: ns:" + nsname);
            if (getShowMisc())
            {
                CrestronConsole.PrintLine(_module+": "+get_classname() + "[1968]: No license is required for this process");
            }
            setDebugFlag(new SOLNOTECFileFlag("Crestron Electronics", nsname));
            setEngFlag(new SOLNOTECFileFlag("Crestron Electronics", "SOLNOTEC SSE Engineering"));
            foreach (var flag in new SOLNOTECFileFlag[] { getDebugFlag(), getEngFlag() })
            {
                flag.onException = onException;
                flag.onChanged = onDebugFlagChanged;
                // Callbacks are assigned before Start, so a change seen right after starting is
                // not lost.
                flag.Start();
            }
        }

        /// <summary>
        /// The isSet argument is ignored and the state is recomputed from all three sources. If the
        /// driver started in testing mode, showMisc stays true, so clearing a flag cannot turn
        /// debugging off.
        /// </summary>
        private void onDebugFlagChanged(bool isSet)
        {
            onConsole?.Invoke("CPLLCSDKExtension.onDebugFlagChanged");
            bool newTestState = getShowMisc() || (getDebugFlag()?.isSet ?? false) || (getEngFlag()?.isSet ?? false);
            // Only real transitions go further, so repeated flag events do not restart the logger
            // or call debuggingChanged again.
            if (newTestState == isTesting) return;
            CrestronConsole.PrintLine(_module+": "+get_classname() + "[1933]: Debugging " + (newTestState ? "enabled" : "disabled"));
            isTesting = newTestState;
            Settings.isTesting = newTestState;
            if (newTestState)
            {
                Logger.Start();
                // A display callback already set by the constructor is kept; one is only created
                // the first time debugging is turned on later.
                if (Logger.displayMessage == null)
                {
                    Logger.displayMessage = message => CrestronConsole.PrintLine(_module+": "+message);
                }
            }
            else Logger.Stop();
            onConsole?.Invoke($"CPLLCSDKExtension.onDebugFlagChanged: {newTestState}, Frameworks: {Frameworks != null}");
            if (Frameworks != null) Frameworks.onConsole = newTestState ? toConsole : null;
            debuggingChanged(newTestState);
        }

        /// <summary>
        /// Called after every debug state change, with the new state. Empty here so subclasses can
        /// route their own console output.
        /// </summary>
        public virtual void debuggingChanged(bool on)
        {
        }

        protected void establishLicense()
        {
            string nsname = Assembly.GetExecutingAssembly().GetName().Name;
            setIsLicenseManager_(nsname == "SOLNOTEC-License");
            onConsole?.Invoke($"CPLLCSDKExtension.establishLicense: ns:{nsname}, isLicenseManager:{isLicenseManager}");
            if (isLicenseManager)
            {
                // The license manager marks itself licensed and returns early, leaving
                // licenseKeyObj null.
                isLicensed = true;
                return;
            }
            SetLicense(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
            GetLicense().setID(Settings.licenseKey);
            // The starting state is read once; later changes arrive through onLicensed and
            // licenseUpdate.
            isLicensed = GetLicense().isLicensed;
            GetLicense().onLicensed = licenseUpdate;
        }

        /// <summary>
        /// Acts only when the key's state differs from the cached isLicensed. It calls onIsLicensed
        /// or onLicenseExpired before licenseStateChanged, so the hook sees the new value already
        /// stored.
        /// </summary>
        private void licenseUpdate()
        {
            onConsole?.Invoke($"licenseUpdated: {GetLicense().isLicensed}, isLicensed: {isLicensed}");
            if (isLicensed == GetLicense().isLicensed) return;
            isLicensed = GetLicense().isLicensed;
            if (isLicensed) onIsLicensed();
            else onLicenseExpired();
            licenseStateChanged(isLicensed);
        }

        public override void onEnd(bool reset)
        {
            onConsole?.Invoke($"onEnd: reset:{reset}, isLicensed: {isLicensed}");
            base.onEnd(reset);
            // After the base end-of-configuration handling, an unlicensed driver applies the
            // expired state again, so base processing cannot leave it looking active.
            if (!isLicensed) onLicenseExpired();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"ApplyConfigurationItems: action:{action}, stepId:{stepId}");
            // The Stop step is found by comparing stepId with the action's name. It returns null
            // and does no work.
            if (stepId == DataDrivenConfigurationController.ApplyConfigurationAction.Stop.ToString()) return null;
            base.ApplyConfigurationItems(action, stepId, values);
            // The license is touched only when the base step left no errors; the license manager
            // has no LicenseKey to update.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                if (Attributes.ContainsKey("licenseKey"))
                {
                    if (Attributes["licenseKey"].Changed)
                    {
                        _licenseKey = Frameworks.getString("licenseKey");
                        GetLicense().Changed(_licenseKey);
                    }
                }
                else GetLicense().ignoreLicense();
            }
            onConsole?.Invoke("ApplyConfigurationItems: Done");
            return handleApplyConfigurationItemsReturn();
        }

        public override void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("establishConfiguration");
            // Definition items are filled in before the controller is built from the same Args.
            // The one controller is shared with Frameworks, so both see the same configuration.
            CPLLCIO.fillIn(Frameworks.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(Frameworks.Args, func, null, null);
            Frameworks.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// The invalid* helpers each record one message under a fixed field key. A second call for
        /// the same key keeps the first message.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("invalidIPAddress");
            if (eDict.ContainsKey("ipAddress")) return;
            eDict.Add("ipAddress", "Invalid IP address");
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("invalidUsernamePassword");
            if (eDict.ContainsKey("username")) return;
            eDict.Add("username", "Invalid username or password");
        }

        protected void invalidToken()
        {
            onConsole?.Invoke("invalidToken");
            if (eDict.ContainsKey("accessToken")) return;
            eDict.Add("accessToken", "Invalid Access Token");
        }

        protected void invalidURL()
        {
            onConsole?.Invoke("invalidURL");
            if (eDict.ContainsKey("apiURL")) return;
            eDict.Add("apiURL", "Invalid API URL");
        }
    }
}
