using System.Globalization;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// One setting of an appliance: a switch, or a number with a range, step and units.
    /// </summary>
    public class SOLNOTECApplianceSetting
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public bool isNumber;
        public double min, max, step;
        public string units = string.Empty;
        public bool enabled = true;
        public double value;
        public bool isOn;

        public string description => isNumber ? value.ToString("0.#", CultureInfo.InvariantCulture) + units : (isOn ? "on" : "off");
    }
}
