using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that a driver finds and hands to its lists.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public bool isAvailable { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// A relay: closed is on. A driver overrides setClose / setOpen to switch the real device.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool hasTransition { get; set; }

        public virtual void setClose() { isOn = true; }

        public virtual void setOpen() { isOn = false; }
    }

    /// <summary>
    /// A device driven by a list of buttons; onPressed gets the index of each button pressed on the host.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public Action<int> onPressed;
    }
}
