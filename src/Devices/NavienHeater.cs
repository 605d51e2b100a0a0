/*
 * Models one channel of a Navien unit as an appliance device with switch and temperature settings.
 * describe takes configuration JSON, builds the setting list and its ranges, and sets isCelsius.
 * apply takes status JSON, averages the per-unit readings, converts raw temperatures with
 * sFromRaw, and fills in status, setting values, detail lines and the error alert. Both return
 * whether the sPayload snapshot changed. apply fills only the settings describe added and uses the
 * scale describe set, so describe should run first. setSetting and setSettingValue turn user
 * changes into calls on the account, converting temperatures back with sRound and sToRaw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;

using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class NavienHeater : SOLNOTECApplianceDevice
    {
        /// <summary>
        /// Account object that carries out every command; setSetting and setSettingValue pass this
        /// heater to it rather than sending anything themselves.
        /// </summary>
        private readonly SOLNOTECNavien account;

        /// <summary>
        /// Setting ids; the same strings are used when adding settings, when looking them up with
        /// sSetting and when dispatching in setSetting and setSettingValue.
        /// </summary>
        public const string cPower = "power";
        public const string cTemperature = "temperature";
        public const string cHotButton = "hotButton";
        public const string cHeat = "heat";
        public const string cHeatTemp = "heatTemperature";
        public const string cAlertError = "Error";

        /// <summary>
        /// Error code from the previous apply, empty when no unit reported one; apply compares
        /// against it so the alert fires only for a new code.
        /// </summary>
        private string error = String.Empty;
        /// <summary>
        /// Set by describe from onDemandUse, as override_ is from operationMode; when true, either
        /// one disables temperature settings.
        /// </summary>
        private bool scheduled;
        private bool override_;
        private NavienUnit unit_;
        private int channel_;
        /// <summary>
        /// Starts at 1, and describe never sets it below 1.
        /// </summary>
        private int unitCount_ = 1;
        private int unitType_;
        private double setPoint_;
        private double inlet_;
        private double flow_;
        private double gas_;
        private bool hasHotButton_;

        public NavienUnit unit => unit_;

        public int channel => channel_;

        public int unitCount => unitCount_;

        public int unitType => unitType_;

        /// <summary>
        /// Set point, inlet, flow and gas hold converted display values from the last apply call
        /// and stay 0 until it runs.
        /// </summary>
        public double setPoint => setPoint_;

        public double inlet => inlet_;

        public double flow => flow_;

        public double gas => gas_;

        public bool hasHotButton => hasHotButton_;


        /// <summary>
        /// Registers only the power setting and the Error alert; the temperature, heat-temperature,
        /// hot-button and heat settings are added later by describe, depending on the configuration
        /// it receives.
        /// </summary>
        public NavienHeater(SOLNOTECNavien    account, 
                            NavienUnit     unit, 
                            int            channel, 
                            string         id)
        {
            this.account = account;
            this.unit_ = unit;
            this.channel_ = channel;

            base.ID        = id;
            base.Name      = unit.name;
            base.Manufacturer = "Navien";
            base.Model = "Navilink";
            base.SerialNumber = unit.mac;
            base.applianceType = "Navilink";

            base.hasTemperature = true;

            base.alerts.Add(NavienHeater.cAlertError);
            base.settings.Add(new SOLNOTECApplianceSetting
            {
                id = NavienHeater.cPower,
                name = Props.Power
            });
        }

        #region Helper methods

        /// <summary>
        /// True when the scale is Celsius or the model type code is 49, 50 or 54; for those codes
        /// raw temperatures are halved and converted even while the scale is Fahrenheit.
        /// </summary>
        private bool sCelsiusDisplay()
        {
            return this.isCelsius || this.unit.modelTypeCode == 49 || this.unit.modelTypeCode == 50 || this.unit.modelTypeCode == 54;
        }

        /// <summary>
        /// Raw values are treated as half degrees Celsius when sCelsiusDisplay holds and as plain
        /// Fahrenheit otherwise. Example: raw 120 gives 60 on the Celsius scale; on code 49 with
        /// Fahrenheit it gives 120 / 2 = 60, then 60 * 9/5 + 32 = 140, all in double arithmetic
        /// because value is a double.
        /// </summary>
        private double sFromRaw(double value)
        {
            if (this.isCelsius)
            {
                return value / 2;
            }

            if (this.sCelsiusDisplay())
            {
                return Math.Round(value / 2 * 9/5 + 32);
            }

            return value;
        }

        /// <summary>
        /// Inverse of sFromRaw, producing the raw integer the device expects: 60 C becomes
        /// 120, and on a Celsius-display model 140 F becomes 120.
        /// </summary>
        private int sToRaw(double value)
        {
            // Math.Round with no mode rounds halves to even, so 60.25 C doubles to 120.5 and is
            // sent as 120.
            if (this.isCelsius)
            {
                return (int)Math.Round(value * 2);
            }

            if (this.sCelsiusDisplay())
            {
                return (int)Math.Round((value - 32) * 5/9 * 2);
            }

            return (int)Math.Round(value);
        }

        /// <summary>
        /// Snaps a display temperature to the nearest multiple of the step the unit type accepts.
        /// The scaled-two test runs first, so every type from 20 up takes the first branch.
        /// Example: type 2 in Fahrenheit, 127 uses step 5, 127 / 5 = 25.4, giving 125; in the
        /// default branch in Celsius, 55 uses step 2, and 27.5 rounds to even 28, giving 56.
        /// </summary>
        private double sRound(double value)
        {
            double increment;

            if (this.sIsScaledTwo() || this.unitType == 11 || this.unitType == 12)
            {
                // Fahrenheit always steps by 1 here; Celsius steps by 1 for scaled-two types and
                // by 0.5 for types 11 and 12.
                increment = this.isCelsius ? (this.sIsScaledTwo() ? 1 : 0.5) : 1;
            }
            else if (this.unitType == 2)
            {
                increment = this.isCelsius ? (value < 50 ? 1 : 2) : (value < 120 ? 1 : 5);
            }
            else if (this.unitType == 9 || this.unitType == 10)
            {
                increment = this.isCelsius ? 0.5 : 1;
            }
            else
            {
                // The step grows with the value: in Celsius 0.5 below 50, 2 below 60, otherwise 5;
                // in Fahrenheit 1 below 120, 5 below 140, otherwise 10.
                increment = this.isCelsius ? (value < 50 ? 0.5 : (value < 60 ? 2 : 5)) : (value < 120 ? 1 : (value < 140 ? 5 : 10));
            }

            return Math.Round(value / increment) * increment;
        }

        /// <summary>
        /// Types 6, 7, 8, 13 to 17 and every type from 20 up; these skip the maximum caps in
        /// describe and use step 1 in Celsius in sRound.
        /// </summary>
        private bool sIsScaledTwo()
        {
            return this.unitType == 6 || this.unitType == 7 || this.unitType == 8 || this.unitType == 13 || this.unitType == 14 || this.unitType == 15 || this.unitType == 16 || this.unitType == 17 || this.unitType >= 20;
        }

        /// <summary>
        /// describe adds no temperature setting for these types.
        /// </summary>
        private bool sIsTwoStage()
        {
            return this.unitType == 3 || this.unitType == 5 || this.unitType == 16 || this.unitType == 17;
        }
        
        /// <summary>
        /// Only these types get the hot-button setting, and only when describe also sees a positive
        /// shelf temperature.
        /// </summary>
        private bool sIsCombi()
        {
            return this.unitType == 2 || this.unitType == 8 || this.unitType == 13;
        }

        /// <summary>
        /// Returns the first setting with the id, or null; the add paths check here first, so each
        /// id appears once.
        /// </summary>
        private SOLNOTECApplianceSetting sSetting(string id)
        {
            return settings.FirstOrDefault(s => s.id == id);
        }

        /// <summary>
        /// Reuses an existing setting, so repeated describe calls update its range instead of
        /// adding duplicates. Reversed bounds are swapped: min 140 and max 110 give the range 110
        /// to 140. Step and units follow the current scale, so a scale change in a later describe
        /// updates them too.
        /// </summary>
        private SOLNOTECApplianceSetting sAddTemperatureSetting(string id, string name, double min, double max)
        {
            var setting = this.sSetting(id);
            if (setting == null)
            {
                setting = new SOLNOTECApplianceSetting
                {
                    id = id,
                    name = name,
                    isNumber = true,
                };
                base.settings.Add(setting);
            }
            setting.min = Math.Min(min, max);
            setting.max = Math.Max(min, max);
            setting.step = this.isCelsius ? 0.5 : 1;
            setting.units = this.isCelsius ? ProsCelsius.Celsius : ProsCelsius.Farenheit;
            return setting;
        }

        /// <summary>
        /// Maps unitType to a model label; any code not listed, such as 0, 18 or 23, gets
        /// "Navilink", the same label the constructor sets.
        /// </summary>
        private static string sModelForCode(int code)
        {
            switch (code)
            {
                case 1:
                case 4:
                    return "SpaceSaver NPE";
                case 2:
                    return "High Efficiency CE";
                case 3:
                case 5:
                    return "Combi or WH NPE";
                case 6:
                case 7:
                    return "Condensing NPE";
                case 8:
                    return "Condensing NCB";
                case 9:
                case 10:
                    return "CB-Pro UP/CP";
                case 11:
                case 12:
                    return "ModBlue Admin UP/CP";
                case 13:
                    return "Condensing NCT";
                case 14:
                case 15:
                    return "Indirect tank NPN";
                case 16:
                case 17:
                    return "Tankless NFC";
                case 20:
                case 21:
                    return "Core C, BC or A";
                case 22:
                    return "Core UT6 or BU6";
                case 24:
                case 25:
                    return "Core UT";
                case 28:
                case 29:
                    return "Core S or BS";
                default:
                    return "Navilink";
            }
        }

        /// <summary>
        /// Snapshot of the device text, each setting's id and description, the details, and the
        /// name and model; describe and apply compare it before and after, so they report a change
        /// only when one of these parts changes.
        /// </summary>
        private string sPayload()
        {
            return $"{this} {string.Join(", ", this.settings.Select(s => $"{s.id}: {s.description}"))} {string.Join(", ", this.details)}, {this.Name} {this.Model}";
        }

        #endregion
        #region DEVICE API

        /// <summary>
        /// Reads configuration JSON and shapes the setting list; returns false for null input and
        /// otherwise whether sPayload changed. It sets isCelsius, which every later conversion in
        /// apply and setSettingValue uses.
        /// </summary>
        public bool describe(JObject js)
        {
            onConsole?.Invoke($"Preparing HEATER \"{this.Name}\" for describing...");
            if (js == null)
            {
                return false;
            }

            string last = this.sPayload();
            // Only tempScale 1 selects Celsius; any other value gives Fahrenheit handling.
            this.isCelsius = SOLNOTECNavien.sInt(js["tempScale"], 2) == 1;
            // A missing, zero or negative unit count becomes 1.
            this.unitCount_ = Math.Max(1, SOLNOTECNavien.sInt(js["unitCount"], 1));

            // A missing unitType keeps the previous value, so a message without it does not reset
            // the model.
            if (js["unitType"] != null)
            {
                this.unitType_ = SOLNOTECNavien.sInt(js["unitType"]);
            }
            this.Model = NavienHeater.sModelForCode(this.unitType);
            // A unit with several channels gets the channel number appended, so unit "Boiler" on
            // channel 2 becomes "Boiler 2".
            this.Name = this.unit.channels.Count > 1 ? $"{this.unit.name} {this.channel}" : this.unit.name;

            // onDemandUse 1 marks the heater as scheduled and operationMode 3 marks an override;
            // apply reads operationMode again on its own for the heat setting.
            this.scheduled = SOLNOTECNavien.sInt(js["onDemandUse"], 2) == 1;
            this.override_ = SOLNOTECNavien.sInt(js["operationMode"]) == 3;
            var rawSetPointMaximum = SOLNOTECNavien.sInt(js["setPointMaximum"]);
            var setPointMinimum = SOLNOTECNavien.sInt(js["setPointMinimum"]);
            // Two-stage types and a zero or missing maximum get no temperature setting. For other
            // types that are not scaled-two, the maximum is capped: at 43 C or 110 F when
            // setPointLimitUse is 1, otherwise, unless operationRange is 1, at 60 C or 140 F.
            // Example: raw maximum 180 in Fahrenheit with limit use 0 and range 0 gives min(180,
            // 140) = 140.
            if (!this.sIsTwoStage() && rawSetPointMaximum > 0)
            {
                var setPointMaximum = this.sFromRaw(rawSetPointMaximum);
                if (!this.sIsScaledTwo())
                {
                    if (SOLNOTECNavien.sInt(js["setPointLimitUse"], 2) == 1)
                    {
                        setPointMaximum = Math.Min(setPointMaximum, this.isCelsius ? 43 : 110);
                    }
                    else if (SOLNOTECNavien.sInt(js["operationRange"]) != 1)
                    {
                        setPointMaximum = Math.Min(setPointMaximum, this.isCelsius ? 60 : 140);
                    }
                }

                // The setting stays listed but disabled while scheduled, and setSettingValue
                // ignores disabled settings.
                this.sAddTemperatureSetting(
                    NavienHeater.cTemperature,
                    Props.Temperature,
                    this.sFromRaw(setPointMinimum),
                    setPointMaximum).enabled = !scheduled;
            }
            var shelfTemperature = SOLNOTECNavien.sInt(js["shelfTemperature"]);
            // Heat temperature needs a positive shelf temperature and a type other than 1, 4 and 9
            // to 12; its range runs from the converted minimum set point to the converted shelf
            // temperature.
            if (shelfTemperature > 0 &&
                this.unitType != 1 &&
                this.unitType != 4 &&
                this.unitType != 9 &&
                this.unitType != 10 &&
                this.unitType != 11 &&
                this.unitType != 12)
            {
                if (this.sIsCombi() && this.sSetting(cHotButton) == null)
                {
                    settings.Add(new SOLNOTECApplianceSetting
                    {
                        id = NavienHeater.cHotButton,
                        name = Props.HotButton
                    });
                }

                // Disabled while an override or a schedule is active.
                this.sAddTemperatureSetting(
                    NavienHeater.cHeatTemp,
                    Props.HeatTemperature,
                    this.sFromRaw(setPointMinimum),
                    this.sFromRaw(shelfTemperature)).enabled = !override_ && !scheduled;
            }

            // recirculationUse 1 adds the heat setting once; hasHotButton follows the same flag,
            // not whether the hot-button setting exists.
            var recirculationUse = SOLNOTECNavien.sInt(js["recirculationUse"]);
            if (recirculationUse == 1 &&
                this.sSetting(NavienHeater.cHeat) == null)
            {
                settings.Add(new SOLNOTECApplianceSetting
                {
                    id = NavienHeater.cHeat,
                    name = Props.Heat
                });
            }

            this.hasHotButton_ = recirculationUse == 1;
            return last != this.sPayload();
        }

        /// <summary>
        /// Reads status JSON and refreshes readings, setting states, detail lines and the error
        /// alert; returns false for null input and otherwise whether sPayload changed. Any non-null
        /// message marks the heater as available and seen now, which undoes offline.
        /// </summary>
        public bool apply(JObject js)
        {
            onConsole?.Invoke($"Preparing HEATER \"{this.Name}\" for applying...");
            if (js == null)
            {
                return false;
            }

            string last = this.sPayload();
            lastSeen = DateTime.Now;
            isAvailable = true;

            if (js["unitType"] != null)
            {
                this.unitType_ = SOLNOTECNavien.sInt(js["unitType"]);
            }
            this.Model = NavienHeater.sModelForCode(this.unitType);

            // operationBusy 1 drives isOn, the power setting and the status.
            var busy = SOLNOTECNavien.sInt(js["operationBusy"]) == 1;
            isOn = busy;
            this.setPoint_ = this.sFromRaw(SOLNOTECNavien.sInt(js["setTemperature"]));

            var count = 0;
            string errorCode = String.Empty;
            double outletTotal = 0;
            double flowTotal = 0;
            double inletTotal = 0;
            double hotShelfTotal = 0;
            double coolShelfTotal = 0;
            // Per-unit readings are summed for averaging; the error code comes from the first unit
            // reporting a nonzero one, so codes 0, 5 and 7 give "5".
            if (js["unitInfo"]?["unitStatusList"] is JArray unitStatusList)
            {
                foreach (var unitStatus in unitStatusList.OfType<JObject>())
                {
                    outletTotal += SOLNOTECNavien.sInt(unitStatus["outTemperature"]);
                    flowTotal += SOLNOTECNavien.sInt(unitStatus["flowRate"]);
                    inletTotal += SOLNOTECNavien.sInt(unitStatus["inTemperature"]);
                    hotShelfTotal += SOLNOTECNavien.sInt(unitStatus["setPointLimitTemperature"]);
                    coolShelfTotal += SOLNOTECNavien.sInt(unitStatus["setPointMinimumTemperature"]);
                    count++;

                    var unitError = SOLNOTECNavien.sInt(unitStatus["errorCode"]);
                    if (unitError != 0 && errorCode.Length == 0)
                    {
                        errorCode = unitError.ToString();
                    }
                }
            }

            // With no usable unit list, top-level values stand in for one unit, and count 1 keeps
            // the divisions below valid; flow has no top-level source here and stays 0.
            if (count == 0)
            {
                outletTotal = SOLNOTECNavien.sInt(js["outTemperature"]);
                inletTotal = SOLNOTECNavien.sInt(js["inTemperature"]);
                hotShelfTotal = SOLNOTECNavien.sInt(js["setPointLimitTemperature"]);
                coolShelfTotal = SOLNOTECNavien.sInt(js["setPointMinimumTemperature"]);
                count = 1;
            }

            // Averages are rounded before conversion: outlets 119 and 122 average 120.5, which
            // rounds to even 120.
            this.temperature = this.sFromRaw(Math.Round(outletTotal / count));
            this.inlet_ = this.sFromRaw(Math.Round(inletTotal / count));

            // Types 6, 7, 8, 13, 14, 15 and every type from 20 up multiply the flow by 10 for the
            // gas figure.
            var scaleTwo = this.unitType == 6 || this.unitType == 7 || this.unitType == 8 || this.unitType == 13 || this.unitType == 14 || this.unitType == 15 || this.unitType >= 20;
            var scaledFlow = flowTotal * (scaleTwo ? 10 : 1);
            // Flow is the summed total, not an average. Example: a total of 95 gives 9.5 in
            // Celsius, and 95 / 37.85 = 2.51, shown as 2.5, in Fahrenheit. Gas uses the scaled
            // flow, so 95 on a listed type becomes 950, or 950 * 3.968 = 3770 after rounding in
            // Fahrenheit.
            this.flow_ = Math.Round(this.isCelsius ? flowTotal / 10 : flowTotal / 37.85, 1);
            this.gas_ = Math.Round(this.isCelsius ? scaledFlow : (scaledFlow * 3.968));

            // Busy with outlet or flow above zero is active, busy with both at zero is heating,
            // and not busy is idle; the text checks flow before outlet, so flow above zero shows
            // the hot-button label even when the outlet is also above zero.
            status = !busy ? SOLNOTECApplianceStatus.idle : ((outletTotal > 0 || flowTotal > 0) ? SOLNOTECApplianceStatus.active : SOLNOTECApplianceStatus.heating);
            statusText = !busy ? "Standby" : ((flowTotal > 0) ? Props.HotButton : (outletTotal > 0) ? "DHW" : "Call For Heat");
            // No null check is needed because the constructor always adds the power setting.
            this.sSetting(cPower).isOn = busy;

            // These settings exist only when describe added them for this configuration.
            var temperature = this.sSetting(cTemperature);
            if (temperature != null)
            {
                temperature.value = this.setPoint;
            }

            var heat = this.sSetting(cHeat);
            if (heat != null)
            {
                // operationMode 1 means heat is on.
                heat.isOn = SOLNOTECNavien.sInt(js["operationMode"]) == 1;
            }

            var hotButton = this.sSetting(cHotButton);
            if (hotButton != null)
            {
                hotButton.isOn = SOLNOTECNavien.sInt(js["hotWaterSupply"]) == 1;
            }

            var heatTemp = this.sSetting(cHeatTemp);
            if (heatTemp != null)
            {
                heatTemp.value = this.sFromRaw(
                    SOLNOTECNavien.sInt(js["heatSetTemperature"])
                );
            }

            string degrees = isCelsius ? ProsCelsius.Celsius : ProsCelsius.Farenheit;
            // Invariant culture keeps a dot as the decimal mark whatever the system locale is.
            var details = new List<string> {
                $"{Props.InTemp}: {inlet.ToString("0.#", CultureInfo.InvariantCulture)}{degrees}",
                $"{Props.DhwFlow}: {flow.ToString("0.0", CultureInfo.InvariantCulture)} {(this.isCelsius ? Props.LPerMin : Props.GPerMin)}",
                $"{Props.GasUsage}: {gas.ToString("0", CultureInfo.InvariantCulture)} {(this.isCelsius ? Props.CubicMetresPerHour : Props.CubicFeetPerHour)}"
            };

            // Shelf averages are shown only for heaters with a heat-temperature setting.
            if (heatTemp != null)
            {
                details.Add($"{Props.HeatOutTemp}: {this.sFromRaw(Math.Round(hotShelfTotal / count)).ToString("0.#", CultureInfo.InvariantCulture)}{degrees}");
                details.Add($"{Props.CoolOutTemp}: {this.sFromRaw(Math.Round(coolShelfTotal / count)).ToString("0.#", CultureInfo.InvariantCulture)}{degrees}");
            }

            if (errorCode.Length > 0)
            {
                details.Add($"{Props.ErrorCode}: E{errorCode}");
            }
            this.details = details;

            // An alert fires only for a nonempty code that differs from the last one, and a
            // cleared error resets this: codes "", "5", "5", "", "5" alert on the second and fifth
            // calls.
            if (errorCode.Length > 0 && errorCode != this.error)
            {
                lastAlert = NavienHeater.cAlertError;
                lastAlertTime = DateTime.Now;
            }
            this.error = errorCode;

            return this.sPayload() != last;
        }

        #endregion

        #region Device API

        /// <summary>
        /// Marks the heater as unavailable without changing settings or readings; the next apply
        /// with data marks it available again.
        /// </summary>
        public void offline()
        {
            onConsole?.Invoke($"Preparing HEATER \"{this.Name}\" for offline...");
            isAvailable = false;
            status = SOLNOTECApplianceStatus.offline;
            statusText = Props.Offline;
        }

        /// <summary>
        /// Routes a switch change to the matching account command; any other id, including the
        /// temperature ids, is ignored.
        /// </summary>
        public override void setSetting(string id, bool on)
        {
            onConsole?.Invoke($"Preparing HEATER \"{this.Name}\" to change setting \"{id}\" to {on}...");
            if (id == NavienHeater.cPower)
            {
                account.setPower(this, on);
                return;
            }

            if (id == NavienHeater.cHeat)
            {
                account.setOperation(this, on);
                return;
            }

            if (id == NavienHeater.cHotButton)
            {
                account.setRecirculation(this, on);
                return;
            }
        }

        /// <summary>
        /// Handles only the two temperature settings, and only if describe added them and they are
        /// enabled. The value is clamped to the setting's range and then converted with sToRaw.
        /// </summary>
        public override void setSettingValue(string id, double value)
        {
            onConsole?.Invoke($"Preparing HEATER \"{this.Name}\" to change setting \"{id}\" value {value}...");
            if (id != NavienHeater.cTemperature && id != NavienHeater.cHeatTemp)
            {
                return;
            }

            var setting = this.sSetting(id);
            if (setting == null || !setting.enabled)
            {
                return;
            }

            var set = Math.Min(setting.max, Math.Max(setting.min, value));
            if (id == NavienHeater.cTemperature)
            {
                // The set point is also snapped with sRound and clamped again, because snapping
                // can leave the range: with maximum 138 in the default branch in Fahrenheit, 138
                // uses step 5, and 27.6 rounds to 28, giving 140, which is clamped back to 138.
                set = Math.Min(setting.max, Math.Max(setting.min, this.sRound(set)));
                account.setRecirculationTemp(this, this.sToRaw(set));
                return;
            }

            // Heat temperature is clamped but not snapped to a step.
            account.setHeatTemp(this, this.sToRaw(set));

        }

        #endregion
    }
}
