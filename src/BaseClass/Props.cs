/*
 * Holds display names for appliance settings and details, along with flow and gas unit labels.
 * Every value is a const, so it is copied into each assembly that uses it at compile time, and
 * changing a value means rebuilding those assemblies too.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Display names of appliance settings and details.
    /// </summary>
    public static class Props
    {
        public const string Power = "Power";
        public const string Temperature = "Temperature";
        public const string HotButton = "Hot Button";
        public const string HeatTemperature = "Heat Temperature";
        public const string Heat = "Heat";
        public const string InTemp = "Inlet Temperature";
        public const string DhwFlow = "DHW Flow";
        public const string GasUsage = "Gas Usage";
        /// <summary>
        /// The first two labels are for flow rate and the next two for gas rate; they are unit
        /// marks, not names.
        /// </summary>
        public const string LPerMin = "L/min";
        public const string GPerMin = "GPM";
        public const string CubicMetresPerHour = "m³/h";
        public const string CubicFeetPerHour = "ft³/h";
        public const string HeatOutTemp = "Heat Outlet Temperature";
        public const string CoolOutTemp = "Cool Outlet Temperature";
        public const string ErrorCode = "Error Code";
        public const string Offline = "Offline";
    }
}
