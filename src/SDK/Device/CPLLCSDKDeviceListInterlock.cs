using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Button list where the interlock extension keeps a single selection.
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Method for creating new list instance of extension
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("{0}:{1}:{2}", sdkDevice.Name, item, number));
            // The fixed 100 is passed through unchanged; its meaning is defined by the interlock
            // list constructor.
            return new CPLLCSDKExtensionUIListInterlock(sdkDevice, cplDevice.coverType, 100, item, number);
        }

        /// <summary>
        /// Property -- Current button selected
        /// </summary>
        public string Current
        {
            get
            {
                // The cast yields null when _list is not an interlock list, and a null Current
                // also falls back; callers always get an empty string, never null, when nothing is
                // selected.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// Method for enabling or disabling interlock feature
        /// </summary>
        public void setMode(string mode)
        {
            // Logged before forwarding, so the request appears even when _list is not an interlock
            // list and the call is skipped.
            onConsole?.Invoke(@"CPLLCSDKDeviceListInterlock:"+ sdkDevice.Name + @":setMode:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
            updateUI();
        }
    }
}
