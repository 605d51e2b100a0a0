using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// The assembly's version as text, or an empty string when it cannot be read.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            try
            {
                return assembly.GetName().Version.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
