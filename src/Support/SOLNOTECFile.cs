using System.IO;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        /// <summary>
        /// Creates or deletes the flag file folder/name.flag under the working directory.
        /// </summary>
        public static void SetFlag(string folder, string name, bool on)
        {
            string path = Path.Combine(folder, name + ".flag");
            if (!on)
            {
                File.Delete(path);
                return;
            }

            Directory.CreateDirectory(folder);
            File.WriteAllText(path, string.Empty);
        }
    }
}
