/*
 * Decides whether debug output is on by combining a start-time local debug setting with two file
 * flags, and starts a logger that prints to the Crestron console once it turns on. The constructor
 * records the assembly and module and, with atStart, turns on and starts the logger at once. Start
 * must be called afterwards to read the driver version and to create and start both file flags,
 * whose change callbacks lead into sUpdate. sUpdate recomputes the state and raises onChanged only
 * when it changes, and Dispose releases the flags and stops the logger.
 */
using System;
using System.Reflection;

using SOLNOTEC.Support;

using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {

        /// <summary>
        /// Receives the new state each time sUpdate sees the combined value change.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        private SOLNOTECLogger _logger = new SOLNOTECLogger();

        public SOLNOTECLogger Logger => _logger;

        private bool _isOn = false;

        public bool isOn => _isOn;

        private Assembly _driverAssembly;
        private string _driverModule;
        /// <summary>
        /// Set from atStart; while true, the switch stays on whatever the file flags say.
        /// </summary>
        private bool _isLocalDebugging;

        private string _driverVersion = "0.0.0";

        public string driverVersion => _driverVersion;

        /// <summary>
        /// Both stay null until Start creates them, which the null-conditional checks in Dispose
        /// and sUpdate allow for.
        /// </summary>
        private SOLNOTECFileFlag flag;
        private SOLNOTECFileFlag flagRoot;

        /// <summary>
        /// With atStart, the switch is on from construction and the logger starts here, before
        /// Start runs.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, 
                                string   module, 
                                bool     atStart)
        {
            this._driverAssembly = assembly;
            this._driverModule = module;
            this._isLocalDebugging = atStart;

            this._isOn = atStart;

            if (this.isOn)
            {
                this.sStartLogger();
            }
        }

        public void Dispose()
        {
            this.onConsole?.Invoke("Preparing DEBUG SWITCH for disposal...");

            // The flags are null if Start never ran.
            this.flag?.Dispose();
            this.flagRoot?.Dispose();
            this.Logger?.Stop();
        }

        /// <summary>
        /// Must run after construction for the file flags to have any effect; it also reads the
        /// driver version that console messages print.
        /// </summary>
        public void Start()
        {
            string name = this._driverAssembly.GetName().Name;
            this._driverVersion = SOLNOTECLicenseFiles.driverVersion(this._driverAssembly);
            // An empty version is replaced by "0.0.0".
            if (this.driverVersion == String.Empty)
            {
                this._driverVersion = "0.0.0";
            }

            this.onConsole?.Invoke($"Starting debug switch for {name}");

            // Show this in the console, even if we haven't enabled trace yet.
            if (this._isLocalDebugging)
            {
                CrestronConsole.PrintLine($"{this._driverModule} {this.driverVersion} is running in local debug mode.");
            }

            // Debug flag for pros
            this.flag = new SOLNOTECFileFlag("debug", name);

            // Root-level override for troubleshooting
            this.flagRoot = new SOLNOTECFileFlag("debug", "modlog");

            // Both flags share the same handlers, so a change in either one reruns sUpdate.
            foreach (var item in new[] { this.flag, this.flagRoot })
            {
                item.onException = this.sOnException;
                item.onChanged = this.sOnChanged;

                item.Start();
            }
        }

        /// <summary>
        /// Forwards to the logger whatever isOn is.
        /// </summary>
        public void Log(string message)
        {
            this.Logger.Log(message);
        }

        private void sUpdate()
        {
            this.onConsole?.Invoke("Preparing DEBUG SWITCH to update...");

            // Local debugging forces the switch on; otherwise either flag being set is enough.
            var value = this._isLocalDebugging || (this.flag?.isSet ?? false) || (this.flagRoot?.isSet ?? false);
            // Returning when nothing changed means onChanged fires only on transitions.
            if (value == this.isOn)
            {
                return;
            }

            CrestronConsole.PrintLine($"{this._driverModule} {this.driverVersion} is now {(value ? "on" : "off")}");

            this._isOn = value;
            // Switching off leaves the logger running; only Dispose stops it.
            if (value)
            {
                this.sStartLogger();
            }

            this.onChanged?.Invoke(value);
        }

        private void sStartLogger()
        {
            this.Logger.Start();
            // A displayMessage handler set elsewhere is kept; the console writer is used only when
            // none is set.
            if (this.Logger.displayMessage == null)
            {
                this.Logger.displayMessage = this.sWriteLine;
            }
        }

        private void sOnException(string context, Exception e) => onException?.Invoke(context, e);

        /// <summary>
        /// The flag's own value is ignored because the result depends on both flags: with flagRoot
        /// set, clearing flag keeps the switch on.
        /// </summary>
        private void sOnChanged(bool _) => sUpdate();

        /// <summary>
        /// Prefixes each logger line with the module name.
        /// </summary>
        private void sWriteLine(string message) => CrestronConsole.PrintLine($"{this._driverModule} {message}");
    }
}
