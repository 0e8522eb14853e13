// Stand-in for the Crestron SDK (the host platform is not rebuilt): plain types with only the members the
// driver calls. The host's part is played by examples/RachioHost.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) => Console.WriteLine(message);
    }

    public static class ErrorLog
    {
        public static void Warn(string message) => Console.Error.WriteLine("Warning: " + message);

        public static void Exception(string message, Exception e) => Console.Error.WriteLine("Error: " + message + " " + e);
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A configuration value as the host hands it over.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() => Value?.ToString();
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>The field errors that a configuration step returns to the host, keyed by field.</summary>
    public class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) { Errors = new Dictionary<string, string>(errors); }

        public IDictionary<string, string> Errors { get; }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>One configuration field of the driver's definition.</summary>
    public class DriverConfigurationItem
    {
        public string Id;
        public string Label;
        public string Description;
        public bool IsNumber;
        public bool Required;
        public bool ReadOnly;
        public long Min;
        public long Max;
        public DriverEntityValue? DefaultValue;
    }

    public class DriverDefinition
    {
        public List<DriverConfigurationItem> Items { get; } = new List<DriverConfigurationItem>();
    }

    public class DriverControllerCreationArgs
    {
        public DriverDefinition Definition { get; } = new DriverDefinition();
    }

    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    using Crestron.DeviceDrivers.SDK;

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, Stop }

        /// <summary>What the host calls when the installer applies a step of the configuration.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, Delegate validate, Delegate cancel)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => apply(action, stepId, values);
    }
}
