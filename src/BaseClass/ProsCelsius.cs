namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Unit marks for temperatures.
    /// </summary>
    public static class ProsCelsius
    {
        public const string Celsius = "°C";
        public const string Farenheit = "°F";
    }
}
