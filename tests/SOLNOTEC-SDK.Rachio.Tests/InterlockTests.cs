/*
 * Checks CPLLCSDKExtension's interlocked button list and its invalid-field helpers through
 * ScenesDriver, a small driver with four scene buttons and one host field. ScenesDriver adds the
 * list and the field, hands ApplyConfigurationItems to establishConfiguration, and then sets up
 * the list's actions and UI. The tests press buttons through driver.Actions and apply values
 * through its ConfigurationController. When host ends up empty, the apply step calls each helper
 * so the test can see which error keys they produce.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>A driver built on CPLLCSDKExtension with an interlock list, as another driver builds one.</summary>
    public class ScenesDriver : CPLLCSDKExtension
    {
        public readonly SOLNOTECListButtonsDevice Scenes = new SOLNOTECListButtonsDevice { Name = "Scenes" };
        public readonly CPLLCSDKDeviceListInterlock List;

        public ScenesDriver(DriverControllerCreationArgs args)
            : base(args, new DriverImplementationResources(), new SOLNOTECBaseDevice { Name = "Scenes" }, new CPLLCSDKDeviceSettings { coverType = "scene" }, "Scenes")
        {
            // Four buttons labelled "Scene" plus their 1-based number, so button3 is "Scene 4".
            List = new CPLLCSDKDeviceListInterlock(this, Scenes, "Scene", 4);
            Frameworks.addString("host", "Host", "The host name", string.Empty, true, false);
            establishConfiguration(ApplyConfigurationItems);
            List.establishActions();
            List.updateUI();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The base apply runs first, so host then holds the applied value, or the fill-in
            // default when the apply carries none.
            base.ApplyConfigurationItems(action, stepId, values);
            if (Frameworks.getString("host") == string.Empty)
            {
                // Calling invalidIPAddress twice still yields a single ipAddress error; the four
                // distinct helpers give exactly the four keys L7 expects.
                invalidIPAddress();
                invalidIPAddress();
                invalidUsernamePassword();
                invalidToken();
                invalidURL();
            }
            // Returns the gathered errors, or null when none were raised, as the first apply in L7
            // shows.
            return handleApplyConfigurationItemsReturn();
        }
    }

    public class InterlockTests
    {
        [Fact]
        public void L6_with_interlock_the_pressed_button_is_the_one_selected_until_set_off()
        {
            using (ScenesDriver driver = new ScenesDriver(new DriverControllerCreationArgs()))
            {
                List<int> pressed = new List<int>();
                driver.Scenes.onPressed = pressed.Add;
                Assert.Equal("Scene 4", driver.Properties["button3.name"]);
                Assert.Equal(string.Empty, driver.List.Current);
                driver.Actions["press"](1, null);
                driver.Actions["press"](2, null);
                // In interlock mode the last pressed button becomes Current and is the only one
                // whose state is true.
                Assert.Equal("Scene 3", driver.List.Current);
                Assert.Equal(new object[] { false, false, true, false }, Enumerable.Range(0, 4).Select(i => driver.Properties[$"button{i}.state"]));
                // Switching to momentary clears every state, and a press there leaves Current
                // empty, while onPressed still records it.
                driver.List.setMode("momentary");
                Assert.DoesNotContain(true, Enumerable.Range(0, 4).Select(i => driver.Properties[$"button{i}.state"]));
                driver.Actions["press"](0, null);
                Assert.Equal(string.Empty, driver.List.Current);
                driver.List.setMode(CPLLCSDKExtensionUIListInterlock.cInterlock);
                driver.Actions["press"](0, null);
                Assert.Equal("Scene 1", driver.List.Current);
                // onPressed saw every press in both modes, in order.
                Assert.Equal(new[] { 1, 2, 0, 0 }, pressed);
            }
        }

        [Fact]
        public void L7_fill_ins_set_the_definition_and_each_invalid_helper_adds_its_field_error_once()
        {
            string path = "/User/Program-Fill-Ins-SOLNOTEC-SDK.Rachio.json";
            Directory.CreateDirectory("/User");
            // This file gives host a default of scenes.local in the driver's definition.
            File.WriteAllText(path, "[{\"key\":\"host\",\"value\":\"scenes.local\"}]");
            DriverControllerCreationArgs args = new DriverControllerCreationArgs();
            try
            {
                using (ScenesDriver driver = new ScenesDriver(args))
                {
                    Assert.Equal("scenes.local", args.Definition.Items.Single(a => a.Id == "host").DefaultValue.ToString());
                    // An apply with no values keeps the fill-in host, so no helper runs and the
                    // result is null.
                    Assert.Null(driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Apply", new Dictionary<string, DriverEntityValue?>()));
                    ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Apply",
                        new Dictionary<string, DriverEntityValue?> { ["host"] = new DriverEntityValue(string.Empty) });
                    Assert.Equal(new[] { "accessToken", "apiURL", "ipAddress", "username" }, errors.Errors.Keys.OrderBy(a => a));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
