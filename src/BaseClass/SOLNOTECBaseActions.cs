using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Events and link state shared by the account drivers; the driver raises the events.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin, onEnd, onInvalidLogin;
        public Action<string> onError;
        public Action<SOLNOTECApplianceDevice> onAdd, onUpdate;

        public bool isLinked { get; set; }

        public bool isOnline { get; set; }

        public virtual int pollingSeconds { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
