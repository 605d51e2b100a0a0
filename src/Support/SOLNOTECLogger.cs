/*
 * Writes log messages to a file from a low-priority queue thread and forwards each message to
 * displayMessage. Log only enqueues. Start creates the queue and a SOLNOTECFileFlag whose changes
 * call Reset, and Stop disposes both, after which Log drops messages. Reset picks a new log file
 * only while isFileLogging finds its flag file; otherwise logFile is null and WriteEntry skips the
 * file. Once a file reaches maxFileBytes, it is left alone until the next Reset.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public const            string   cEnableFlag      = "EnableLogging.flag";
        /// <summary>
        /// Guards queue, flag, logFile and logBytes, which are shared between caller threads, the
        /// queue thread and flag callbacks.
        /// </summary>
        private readonly        object   syncRoot         = new object();
        private                 PCQueue<string> queue;
        private                 SOLNOTECFileFlag flag;
        /// <summary>
        /// Static, so the limit applies to every logger instance. It is read on each write, and
        /// keepFiles is read on each prune.
        /// </summary>
        public static           long     maxFileBytes     = 10 * 1024 * 1024;
        public static           int      keepFiles        = 3;
        /// <summary>
        /// Null means no file: logging is off, creating the file failed, or the file is full.
        /// </summary>
        private volatile        FileInfo logFile;
        /// <summary>
        /// Characters written since the last Reset, counted as the message length plus two per
        /// entry.
        /// </summary>
        private                 long     logBytes;
        public  Action<string> displayMessage;

        public SOLNOTECLogger()
        {
            // Chooses a file when the flag file exists, but nothing is written until Start creates
            // the queue.
            Reset();
        }

        public void Log(string message)
        {
            // Before Start or after Stop, the message is discarded. The TryEnqueue result is
            // ignored, so a refused message also vanishes.
            queue?.TryEnqueue(message);
        }

        public void Start()
        {
            lock (syncRoot)
            {
                // A second Start is a no-op while the logger is running.
                if (queue != null)
                    return;
                PCQueue<string> pending = new PCQueue<string>(ai.hl(-1979851855), ThreadPriority.Lowest, 100);
                pending.onDequeued += WriteEntry;
                queue = pending;
                flag = new SOLNOTECFileFlag(ai.hl(-1979920262), ai.hl(-1979851872));
                flag.onChanged = OnFlagChanged;
                flag.Start();
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                // The queue field is cleared first, so Log drops messages immediately. Calling
                // Stop when not started returns before touching the flag.
                PCQueue<string> pending = queue;
                queue = null;
                if (pending == null)
                    return;
                pending.Dispose();
                flag?.Dispose();
                flag = null;
            }
        }

        public void Reset()
        {
            // Held against WriteEntry on the queue thread, so a reset never mixes with a write.
            lock (syncRoot)
            {
                try
                {
                    // Without the flag file, entries reach only displayMessage.
                    if (!isFileLogging)
                    {
                        logFile = null;
                        return;
                    }

                    Directory.CreateDirectory(ai.hl(-1979851895));
                    string assemblyName = Assembly.GetExecutingAssembly().GetName()
                        .Name;
                    // Pruning runs before the new name is chosen, so the newest keepFiles-1 old
                    // files and the new file remain.
                    PruneLogs(assemblyName);
                    logBytes = 0L;
                    // The name is built from the folder, the assembly name and the current time.
                    // Any failure in this block leaves logFile null instead of throwing.
                    logFile = new FileInfo(string.Format(ai.hl(-1979851807), ai.hl(-1979851895),
                        assemblyName, DateTime.Now));
                }
                catch (Exception) { logFile = null; }
            }
        }

        public static bool isFileLogging
        {
            get
            {
                try { return File.Exists(ai.hl(-1979852742)); }
                catch (Exception) { return false; }
            }
        }

        public static bool setFileLogging(bool on)
        {
            try
            {
                SOLNOTECFile.SetFlag(ai.hl(-1979920262), ai.hl(-1979851872), on);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static DateTime? fileLoggingSince
        {
            get
            {
                try
                {
                    FileInfo info = new FileInfo(ai.hl(-1979852742));
                    return info.Exists ? info.LastWriteTime : (DateTime?) null;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Sorts the matching files by name, descending, keeps the first keepFiles-1 and deletes
        /// the rest. With keepFiles 3 and five matches, three are deleted; with keepFiles 0 or 1,
        /// all are deleted. Any error silently stops pruning.
        /// </summary>
        private static void PruneLogs(string name)
        {
            try
            {
                var directory = new DirectoryInfo(ai.hl(-1979851895));
                foreach (var file in directory.GetFiles(name + ai.hl(-1979852785))
                    .OrderByDescending(entry => entry.Name)
                    .Skip(Math.Max(keepFiles - 1, 0)))
                    file.Delete();
            }
            catch (Exception) { }
        }

        private void WriteEntry(string message)
        {
            lock (syncRoot)
            {
                FileInfo info = logFile;
                if (info != null)
                {
                    try
                    {
                        // With the default limit of 10485760 and logBytes at 10485700, a
                        // 60-character message gives 10485762, which reaches the limit. That entry
                        // is written in the rollover format and logFile becomes null, so later
                        // entries go only to displayMessage until Reset.
                        bool       rollover = logBytes + message.Length + 2 >= maxFileBytes;
                        using (StreamWriter writer = info.AppendText())
                        {
                            writer.WriteLine(rollover
                                ? string.Format(ai.hl(-1979852680), message,
                                    maxFileBytes)
                                : message);
                        }

                        logBytes += message.Length + 2;
                        if (rollover) logFile = null;
                    }
                    catch (Exception) { }
                }
            }

            // Called outside the lock for every dequeued message, whether or not a file is open.
            displayMessage?.Invoke(message);
        }

        /// <summary>
        /// The enabled argument is not used; Reset reads the flag file again itself.
        /// </summary>
        private void OnFlagChanged(bool enabled)
        {
            Reset();
        }
    }
}
