/*
 * Ties a fixed list of buttons to its owner extension, which serves both as the action registry
 * and as the place values are published. establishActions registers "press" with the item as the
 * button index. A press checks the range, lets the list update its states, tells the device
 * through onPressed and then republishes every button's name and state. newList is virtual, so a
 * subclass can supply a list with its own press rule, such as an interlocking one.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list of buttons published through its owner as "button{i}.name" and "button{i}.state"; the host's action
    /// "press" (item) reaches the list and the device.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice sdkDevice;
        protected readonly CPLLCSDKDeviceSettings cplDevice;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            sdkDevice = device;
            cplDevice = owner.Settings;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(item, number);
        }

        public void establishActions()
        {
            // The action's value argument is ignored; only the item index matters.
            owner.addAction("press", (index, _) => press(index));
        }

        private void press(int index)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.press: {sdkDevice.Name}:{index}");
            // An index outside 0 to Names.Length-1 is logged and then dropped, so pressing 5 on a
            // three-button list publishes nothing.
            if (index < 0 || index >= _list.Names.Length) return;
            _list.press(index);
            sdkDevice.onPressed?.Invoke(index);
            updateUI();
        }

        public void updateUI()
        {
            for (int i = 0; i < _list.Names.Length; i++)
            {
                owner.publish($"button{i}.name", _list.Names[i]);
                owner.publish($"button{i}.state", _list.States[i]);
            }
        }
    }
}
