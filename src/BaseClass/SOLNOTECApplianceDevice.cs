/*
 * Holds one appliance's identity, live state, settings and alerts as plain settable members.
 * isAlive checks freshness against lastSeen. setSetting and setSettingValue do nothing here, so a
 * derived class overrides them to act on the appliance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// One appliance as the control system shows it: identity, live state, settings and alerts.
    /// </summary>
    public class SOLNOTECApplianceDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string applianceType { get; set; } = string.Empty;
        public bool hasTemperature { get; set; }

        public List<string> alerts { get; } = new List<string>();
        public List<SOLNOTECApplianceSetting> settings { get; } = new List<SOLNOTECApplianceSetting>();

        public bool isCelsius { get; set; }
        public double temperature { get; set; }
        /// <summary>
        /// Because of MinValue, isAlive stays false until lastSeen is set: DateTime.Now minus
        /// MinValue is about 6.3e10 seconds, which is more than any int.
        /// </summary>
        public DateTime lastSeen { get; set; } = DateTime.MinValue;
        public bool isAvailable { get; set; }
        public bool isOn { get; set; }
        /// <summary>
        /// A new device starts offline until something sets its status.
        /// </summary>
        public SOLNOTECApplianceStatus status { get; set; } = SOLNOTECApplianceStatus.offline;
        public string statusText { get; set; } = string.Empty;
        public List<string> details { get; set; } = new List<string>();
        public string lastAlert { get; set; } = string.Empty;
        public DateTime lastAlertTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Mirrors isAvailable only; it does not look at lastSeen the way isAlive does.
        /// </summary>
        public bool isOnline => isAvailable;

        /// <summary>
        /// True when the appliance was seen within the last <paramref name="seconds"/>.
        /// </summary>
        public bool isAlive(int seconds)
        {
            // Uses local time. A negative seconds value gives false unless lastSeen lies in the
            // future.
            return (DateTime.Now - lastSeen).TotalSeconds <= seconds;
        }

        public virtual void setSetting(string id, bool on)
        {
        }

        public virtual void setSettingValue(string id, double value)
        {
        }

        public override string ToString()
        {
            // Prints one optional decimal in invariant culture, so 48.26 prints as "48.3" and 50.0
            // as "50".
            return $"{Name} [{statusText}] {temperature.ToString("0.#", CultureInfo.InvariantCulture)} on={isOn} available={isAvailable}";
        }
    }
}
