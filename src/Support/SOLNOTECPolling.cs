using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Raises onTimedout every period until disposed; a throwing handler is reported and polling
    /// goes on.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;

        private SOLNOTECTimer timer;

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling every {seconds} s");
            timer?.Dispose();
            timer = new SOLNOTECTimer(Tick, seconds, true, false);
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }

        private void Tick()
        {
            try { onTimedout?.Invoke(); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECPolling", ex); }
        }
    }
}
