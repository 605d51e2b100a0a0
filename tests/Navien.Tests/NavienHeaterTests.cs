/*
 * Builds heaters of several model codes from capability JSON, then checks the settings that
 * describe produces, the state that apply reads and the raw field values that setting changes
 * write. No broker link forms here, so each write reaches only the console as a track line, which
 * the constructor captures. The assertions compare those raw values with the values shown to the
 * user, in Fahrenheit, in Celsius and for models that count half degrees Celsius.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace Navien.Tests
{
    public class NavienHeaterTests : IDisposable
    {
        private readonly SOLNOTECNavien account = new SOLNOTECNavien();
        /// <summary>
        /// writes holds each track line with its 21-character prefix removed ("SOLNOTECNavien" plus
        /// " track "), so an entry starts with the unit name.
        /// </summary>
        private readonly List<string> writes = new List<string>(), errors = new List<string>();

        public NavienHeaterTests()
        {
            // No MQTT link forms, so every field write is reported as not sent; its value is on the console.
            account.setConsole(line => { if (line.StartsWith("SOLNOTECNavien track ")) writes.Add(line.Substring(21)); });
            account.onError = errors.Add;
        }

        public void Dispose() => account.Dispose();

        /// <summary>
        /// Every heater sits on channel 1 of the same unit, and only the model code and the
        /// described capabilities change.
        /// </summary>
        private NavienHeater Heater(int modelTypeCode, string json)
        {
            var heater = new NavienHeater(account, new NavienUnit { mac = "04786332a1f0", name = "Basement Heater", modelTypeCode = modelTypeCode }, 1, "04786332a1f0-1");
            heater.describe(JObject.Parse(json));
            return heater;
        }

        private static SOLNOTECApplianceSetting Setting(NavienHeater heater, string id) => heater.settings.FirstOrDefault(s => s.id == id);

        [Fact]
        public void Fahrenheit_combi_is_described_applied_and_written()
        {
            NavienHeater heater = Heater(3, @"{ tempScale: 2, unitType: 2, modulationUse: 1, setPointMaximum: 182, setPointMinimum: 86,
                shelfTemperature: 180, recirculationUse: 1 }");

            Assert.Equal(new[] { "power", "temperature", "hotButton", "heatTemperature", "heat" }, heater.settings.Select(s => s.id));
            SOLNOTECApplianceSetting temperature = Setting(heater, "temperature");
            // The reported maximum is 182, yet the expected range stops at 140 °F. The heat
            // setting further down keeps the wider 86 to 180 range.
            Assert.Equal((86.0, 140.0, 1.0, "°F", true), (temperature.min, temperature.max, temperature.step, temperature.units, temperature.enabled));
            Assert.Equal((86.0, 180.0), (Setting(heater, "heatTemperature").min, Setting(heater, "heatTemperature").max));
            Assert.Equal("High Efficiency CE", heater.Model);

            var state = JObject.Parse(@"{ operationBusy: 1, setTemperature: 120, operationMode: 1, hotWaterSupply: 1, heatSetTemperature: 150,
                unitInfo: { unitStatusList: [
                    { outTemperature: 118, inTemperature: 60, flowRate: 25, setTemperature: 120, setPointLimitTemperature: 170, setPointMinimumTemperature: 100, errorCode: 0 },
                    { outTemperature: 122, inTemperature: 64, flowRate: 35, setTemperature: 120, setPointLimitTemperature: 170, setPointMinimumTemperature: 100, errorCode: 351 } ] } }");
            Assert.True(heater.apply(state));
            Assert.Equal((SOLNOTECApplianceStatus.active, "Hot Button", 120.0, true), (heater.status, heater.statusText, heater.temperature, heater.isOnline));
            // The inlet value of 62 lies midway between the units' 60 and 64. The heat and cool
            // outlet values match the set-point limit and minimum fields, and the error code comes
            // from the second unit, whose errorCode is 351.
            Assert.Equal(new[] { "Inlet Temperature: 62°F", "DHW Flow: 1.6 GPM", "Gas Usage: 238 ft³/h", "Heat Outlet Temperature: 170°F",
                "Cool Outlet Temperature: 100°F", "Error Code: E351" }, heater.details);
            Assert.Equal(new[] { "on", "120°F", "on", "150°F", "on" }, heater.settings.Select(s => s.description));
            // A non-zero unit error raises an "Error" alert and stamps lastAlertTime, which the
            // next step reuses.
            Assert.Equal("Error", heater.lastAlert);

            // The same state again changes nothing and raises no new alert.
            DateTime alerted = heater.lastAlertTime;
            // apply returns false when the state matches what is already held.
            Assert.False(heater.apply(state));
            Assert.Equal(alerted, heater.lastAlertTime);

            heater.setSetting("power", false);
            heater.setSetting("heat", true);
            heater.setSetting("hotButton", true);
            heater.setSettingValue("temperature", 200);
            heater.setSettingValue("temperature", 133);
            heater.setSettingValue("heatTemperature", 50);
            // Out-of-range values are clamped before they are written: 200 goes out as 140, the
            // top of the setpoint range, and 50 goes out as 86, the bottom of the heat range.
            // Turning power off writes 2, not 0.
            Assert.Equal(new[] { "sw_power 2", "operation_mode 1", "cp_power 1", "cp_temp_set 140", "cp_temp_set 135", "heat_temp_set 86" },
                writes.Select(w => w.Substring("Basement Heater ".Length)));
            // Without a broker link, each write is also reported through onError under the unit
            // name and field.
            Assert.Contains("SOLNOTECNavien Basement Heater sw_power not sent", errors);
        }

        [Fact]
        public void Celsius_and_half_degree_models_convert_and_round()
        {
            NavienHeater celsius = Heater(3, "{ tempScale: 1, unitType: 2, modulationUse: 1, setPointMinimum: 50, setPointMaximum: 166 }");
            SOLNOTECApplianceSetting setting = Setting(celsius, "temperature");
            // The minimum of 50 becomes 25 °C, and the range moves in steps of 0.5. The 60 °C
            // maximum is the same temperature as the 140 °F cap in the Fahrenheit test.
            Assert.Equal((25.0, 60.0, 0.5, "°C"), (setting.min, setting.max, setting.step, setting.units));
            celsius.setSettingValue("temperature", 47.3);
            celsius.apply(JObject.Parse("{ operationBusy: 1, setTemperature: 90, outTemperature: 101, inTemperature: 40 }"));
            // On the way back in, every raw value is halved: setTemperature 90 gives 45,
            // outTemperature 101 gives 50.5 and inTemperature 40 gives 20. The write of 47.3 just
            // before went out as 94.
            Assert.Equal((45.0, 50.5, 20.0), (setting.value, celsius.temperature, celsius.inlet));

            // Models 49, 50 and 54 count half degrees Celsius under a Fahrenheit account.
            NavienHeater halfDegree = Heater(50, "{ tempScale: 2, unitType: 2, setPointMinimum: 70, setPointMaximum: 120 }");
            setting = Setting(halfDegree, "temperature");
            // Half degrees become Fahrenheit here: 70 is 35 °C, or 95 °F, and 120 is 60 °C, or 140
            // °F.
            Assert.Equal((95.0, 140.0, 1.0, "°F"), (setting.min, setting.max, setting.step, setting.units));
            halfDegree.setSettingValue("temperature", 133);
            halfDegree.apply(JObject.Parse("{ setTemperature: 90 }"));
            // setTemperature 90 is 45 °C, which is shown as 113 °F.
            Assert.Equal(113.0, setting.value);

            // Both models write the setpoint through the same raw field, each in its own units.
            Assert.Equal(new[] { "Basement Heater cp_temp_set 94", "Basement Heater cp_temp_set 114" }, writes);
        }

        [Fact]
        public void Describe_limits_the_setpoint_range()
        {
            // With setPointLimitUse the expected maximum is 110. With operationRange, or with unit
            // type 6, the reported 182 is kept.
            Assert.Equal(110.0, Setting(Heater(3, "{ unitType: 1, modulationUse: 80, setPointMaximum: 182, setPointLimitUse: 1 }"), "temperature").max);
            Assert.Equal(182.0, Setting(Heater(3, "{ unitType: 1, modulationUse: 80, setPointMaximum: 182, operationRange: 1 }"), "temperature").max);
            Assert.Equal(182.0, Setting(Heater(3, "{ unitType: 6, modulationUse: 80, setPointMaximum: 182 }"), "temperature").max);
            // A reported minimum above the maximum is put in order.
            SOLNOTECApplianceSetting inverted = Setting(Heater(3, "{ unitType: 1, setPointMinimum: 130, setPointMaximum: 120, operationRange: 1 }"), "temperature");
            Assert.Equal((120.0, 130.0), (inverted.min, inverted.max));
            // Unit type 3 and a zero maximum get no temperature setting at all. Unit type 1 gets
            // no heat setpoint even when a shelf temperature is given.
            Assert.Null(Setting(Heater(3, "{ unitType: 3, setPointMaximum: 182 }"), "temperature"));
            Assert.Null(Setting(Heater(3, "{ unitType: 1, setPointMaximum: 0 }"), "temperature"));
            Assert.Null(Setting(Heater(3, "{ unitType: 1, setPointMaximum: 182, shelfTemperature: 180 }"), "heatTemperature"));

            // While a schedule runs the setpoint is disabled and a new value is ignored.
            NavienHeater scheduled = Heater(3, "{ unitType: 1, modulationUse: 80, setPointMaximum: 120, onDemandUse: 1 }");
            scheduled.setSettingValue("temperature", 100);
            Assert.False(Setting(scheduled, "temperature").enabled);
            // A disabled setting drops the new value, so no track line reaches the console.
            Assert.Empty(writes);
        }
    }
}
