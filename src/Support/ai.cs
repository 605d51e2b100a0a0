// Stands in for text that the code hides from a reader; it is not decoded, so every key gives an
// empty string.
namespace SOLNOTEC.Support
{
    internal static class ai
    {
        internal static string hl(int key) => string.Empty;
    }
}
