using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Watches the flag file folder/name.flag under the working directory and reports each time it
    /// appears or goes.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string folder;
        private readonly string file;
        private FileSystemWatcher watcher;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.file = name + ".flag";
        }

        public bool isSet => File.Exists(Path.Combine(folder, file));

        /// <summary>
        /// A flag already set at start is reported at once.
        /// </summary>
        public void Start()
        {
            try
            {
                Directory.CreateDirectory(folder);
                watcher = new FileSystemWatcher(Path.GetFullPath(folder), file);
                watcher.Created += (sender, e) => Changed();
                watcher.Deleted += (sender, e) => Changed();
                watcher.EnableRaisingEvents = true;
                if (isSet) Changed();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECFileFlag " + file, ex);
            }
        }

        public void Dispose()
        {
            watcher?.Dispose();
        }

        private void Changed()
        {
            try { onChanged?.Invoke(isSet); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECFileFlag " + file, ex); }
        }
    }
}
