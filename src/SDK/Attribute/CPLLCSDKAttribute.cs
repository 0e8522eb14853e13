using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK.Attribute
{
    /// <summary>
    /// A configuration field: its definition item and the value applied last (the item's default until then).
    /// Changed tells whether the last apply gave it a new value.
    /// </summary>
    public class CPLLCSDKAttribute
    {
        private DriverEntityValue? applied;

        public CPLLCSDKAttribute(DriverConfigurationItem item) { Item = item; }

        public DriverConfigurationItem Item { get; }

        public object Value => (applied ?? Item.DefaultValue)?.Value;

        public bool Changed { get; private set; }

        internal void apply(DriverEntityValue? value)
        {
            Changed = value != null && value.Value.Value?.ToString() != Value?.ToString();
            if (value != null) applied = value;
        }
    }
}
