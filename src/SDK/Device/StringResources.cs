// Stands in for text that the code hides from a reader; it is not decoded, so every key gives an
// empty string.
namespace SOLNOTEC.SDK.Device
{
    internal static class StringResources
    {
        internal static string Get(int key) => string.Empty;
    }
}
