/*
 * Mutable record of one Navien unit; NavienHeater takes its display name, serial number,
 * Celsius-display model check and channel count from it, and ToString prints the name followed by
 * MAC, device type and channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class NavienUnit
    {

        public string mac = String.Empty;
        public int modelTypeCode = 0;
        public int deviceType = 1;

        public string homeSeq = String.Empty;
        public string additionalValue = String.Empty;
        public string name = String.Empty;
        public List<int> channels = new List<int>();

        public bool known = false;

        public override string ToString()
        {
            return $"{name}({mac}, {deviceType}, {string.Join(", ", channels)})";
        }
    }
}
